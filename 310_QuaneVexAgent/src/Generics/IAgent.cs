using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agent.Generics
{
    /// <summary>
    /// Declares Agent interface used for polling all agents
    /// </summary>
    public interface IAgent
    {
        /// <summary>
        /// Executes the agents job and return the result, consisting of
        /// result sensor and optionally a List of free form sensors
        /// </summary>
        /// <returns>Result Collection with list of sensors</returns>
        Result execute();

        /// <summary>
        /// Simple interface to calling  the agent.
        /// This is useful if one needs to call the Agent in order to 
        /// fill a Sensor object held by a different class.
        /// </summary>
        /// <remarks>Result will be stored in the agent object</remarks>
        void action();
    }
}
