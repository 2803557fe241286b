// Lets tests/Solrovio.Tests reach the internal parser, validators and exceptions.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Solrovio.Tests")]
