namespace Garmevan.StoragePlatform.Common.BackupClient
{
    /// <summary>
    /// The first five take 0 to 4; VR and LR are fixed to character codes.
    /// </summary>
    public enum ClientType
    {
        DL,
        SE,
        WA,
        ESE,
        CB,
        VR = 69, // 'E'
        LR = 70, // 'F'
        // Members used by the servers' code; the descriptive names stand for the editions above.
        DorlelioDirect,
        DorlelioHala,
        Lite,
        V6,
        dotCloudDirect,
        BACKUP_DESKTOP = DL,
        Enterprise = ESE,
        Java = ESE,
        RESTORE_DESKTOP = ESE,
        WINTEL_WINSERVER = SE
    }
}
