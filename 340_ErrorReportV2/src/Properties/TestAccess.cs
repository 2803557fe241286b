// Lets tests/Toolkit.Tests reach the internal CLI classes (Options, NoGuiExecutor) the way
// Program joins them.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Toolkit.Tests")]
