using System.Runtime.CompilerServices;

// The program and the tests call the library's internal members.
[assembly: InternalsVisibleTo("AE Render Boss")]
[assembly: InternalsVisibleTo("Render Boss Installer")]
[assembly: InternalsVisibleTo("Tests")]
