using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Elnevel.Tests")]
