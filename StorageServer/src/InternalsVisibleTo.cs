using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Garmevan.StoragePlatform.StorageServerService.Unit.Tests")]
