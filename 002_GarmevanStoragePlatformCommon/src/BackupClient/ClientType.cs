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
        // Members used by the servers' code.
        BACKUP_DESKTOP,
        DorlelioDirect,
        DorlelioHala,
        Enterprise,
        Java,
        Lite,
        RESTORE_DESKTOP,
        V6,
        WINTEL_WINSERVER,
        dotCloudDirect
    }
}
