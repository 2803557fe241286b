using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Result of one check run, with its state and extra data.
/// </summary>
public class MethodDependencyPackage
{
    public string AgentId { get; set; }
    public string Message { get; set; }
    /// <summary>
    /// Error means that the check reports an error, there is a difference from the long term average
    /// </summary>
    public bool Error { get; set; }
    /// <summary>
    /// ForceError means that the check creates warnings on every check
    /// </summary>
    public bool ForceError { get; set; }
    public string MeasurementValue { get; set; }
    public string RsmData { get; set; }
    public string StateHash { get; set; }

    /// <summary>
    /// Meta data about a check
    /// e.g. HyperV Check, key - VM Name, value - Memory Usage
    /// </summary>
    public Dictionary<string, string> ActionData { get; set; }

    public object State { get; set; }

    /// <summary>
    /// All arguments are optional; members not passed stay null or false.
    /// </summary>
    public MethodDependencyPackage(string agentId = null, string message = null, bool error = false, bool forceError = false, string measurementValue = null, string rsmData = null, string stateHash = null, Dictionary<string, string> actionData = null, object state = null)
    {
        this.AgentId = agentId;
        this.Message = message;
        this.Error = error;
        this.ForceError = forceError;
        this.MeasurementValue = measurementValue;
        this.RsmData = rsmData;
        this.StateHash = stateHash;
        this.ActionData = actionData;
        this.State = state;
    }

    /// <summary>
    /// Leaves every other member at its default (null or false); calling with no argument matches
    /// both constructors, so the call is ambiguous and will not compile.
    /// </summary>
    public MethodDependencyPackage(object state = null)
    {
        this.State = state;
    }

    public override bool Equals(object obj)
    {
        // Any object that is not a MethodDependencyPackage, including null, compares unequal.
        MethodDependencyPackage dependencyPackage = obj as MethodDependencyPackage;
        if (dependencyPackage == null)
            return false;

        // Strings compare by value, but ActionData and State go through the default comparers, so
        // two packages with separately built dictionaries holding the same pairs compare unequal
        // unless both are null or the same instance.
        return
            this.AgentId == dependencyPackage.AgentId &&
            this.Message == dependencyPackage.Message &&
            this.Error == dependencyPackage.Error &&
            this.ForceError == dependencyPackage.ForceError &&
            this.MeasurementValue == dependencyPackage.MeasurementValue &&
            this.RsmData == dependencyPackage.RsmData &&
            this.StateHash == dependencyPackage.StateHash &&
            EqualityComparer<Dictionary<string, string>>.Default.Equals(this.ActionData, dependencyPackage.ActionData) &&
            EqualityComparer<object>.Default.Equals(this.State, dependencyPackage.State);
    }
}
