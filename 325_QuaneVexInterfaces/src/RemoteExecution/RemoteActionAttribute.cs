/*
 * Class-only attribute tagging a type with an action name string kept in a public field.
 */
using System;

namespace QuaneVex.Interfaces.RemoteExecution
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RemoteActionAttribute : Attribute
    {
        public string action;

        public RemoteActionAttribute(string action)
        {
            this.action = action;
        }
    }
}
