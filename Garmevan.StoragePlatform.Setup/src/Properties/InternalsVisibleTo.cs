using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Garmevan.StoragePlatform.Setup.Tests")]
