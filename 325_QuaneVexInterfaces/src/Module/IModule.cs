/*
 * Declares a disposable module with a start that returns an IModule.
 */
using System;

namespace QuaneVex.Interfaces.Module
{
    public interface IModule : IDisposable
    {
        IModule start();
    }
}
