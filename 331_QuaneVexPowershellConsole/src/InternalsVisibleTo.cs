// The tests (tests/ClientModules.Tests) reach the internal parsing and wiring directly.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ClientModules.Tests")]
