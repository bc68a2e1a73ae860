namespace Garmevan.StoragePlatform.Indexing.Gen2
{
    /// <summary>
    /// Values of the type byte of gen2 <see cref="ExtraData"/>.
    /// </summary>
    public static class ExtraDataType
    {
        public const byte WindowsPath = 1;
        public const byte UnixPath = 2;
    }
}
