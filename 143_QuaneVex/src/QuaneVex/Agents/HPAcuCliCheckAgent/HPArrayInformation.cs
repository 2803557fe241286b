/*
 * Top-level container for the controller list. Unlike the other lists, Controller stays null until
 * it is assigned.
 */
using System.Collections.Generic;

namespace QuaneVex.Agents.HPAcuCliCheckAgent
{
    public class HPArrayInformation
    {
        private List<ControllerInformation> controllers;

        public List<ControllerInformation> Controller
        {
            get { return controllers; }
            set { controllers = value; }
        }
    }
}
