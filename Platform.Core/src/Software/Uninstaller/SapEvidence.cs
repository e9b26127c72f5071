namespace Platform.Core.Software.Uninstaller;

/// <summary>Сырые находки инвентарного обхода (пути абсолютные; <see cref="StepLocation.Rel"/> даёт относительные для отчёта).</summary>
public sealed record SapEvidence(
    string Computer,                // окружение
    bool Elevated,                  // права процесса
    IReadOnlyList<SapMsi> Msi,      // MSI-продукты
    IReadOnlyList<SapArp> Arp,      // записи установки
    IReadOnlyList<SapService> Services, // SAP-службы
    IReadOnlyList<SapFolder> Folders,   // папки установки
    IReadOnlyList<string> RefCountKeys, // разделяемые DLL
    IReadOnlyList<string> InstanceNamesSql, // инстансы SQL
    IReadOnlyList<string> InstanceNamesOlap, // инстансы OLAP
    bool UpgradeIncomplete,         // недокат апгрейда
    bool AclScanned,                // ACL ключей просмотрен полностью
    int AclComponentKeys,           // ключей компонентов
    int AclUnreadableTop,           // верхнеуровневые ключи вне полного просмотра
    int AclUnreadableSub,           // вложенные ключи вне просмотра
    IReadOnlyList<SapPort> Ports,   // слушатели SAP-голосом
    IReadOnlyList<string> ExcludedPortRanges, // исключённые диапазоны портов
    IReadOnlyList<SapDbFile> UserDbFiles, // пользовательские БД SQL
    IReadOnlyList<SapLiveDb> LiveDbs, // подключения к БД
    string SetupResult,             // Setup\Result
    IReadOnlyList<SapSetupFeature> SetupFeatures, // Setup-дерево
    bool SetupOrphanSignature,      // сигнатура Setup-сирот
    IReadOnlyList<SapDll> Dlls,     // 32-битные DLL на 64-битных
    IReadOnlyList<string> OdbcDrivers, // ODBC-драйверы
    IReadOnlyList<string> OdbcGhosts, // ODBC-привязки
    bool PendingCbs,                // CbsPersisted
    bool PendingWu,                 // ожидание обновления Windows
    bool PendingRename,             // PendingFileRenameOperations
    string Wmi);                    // класс WMI если доступен
