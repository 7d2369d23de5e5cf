using System.Runtime.CompilerServices;

// The tests reach the app's internal classes (GeoStructure, DataStructure, ...) through the app's own code.
[assembly: InternalsVisibleTo("ZennoRa.Tests")]
