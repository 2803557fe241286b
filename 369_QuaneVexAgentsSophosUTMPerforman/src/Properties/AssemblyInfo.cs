using System.Runtime.CompilerServices;

// The Astaro health agent (030) uses this part's Astaro classes, AstaroApplication.RedManagement among them.
[assembly: InternalsVisibleTo("QuaneVex.Agents.AstaroHealthAgent")]
