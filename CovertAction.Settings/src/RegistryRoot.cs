namespace CovertAction.Settings;

/// <summary>The registry hive a key is read from.</summary>
internal enum RegistryRoot
{
    LocalMachine,
    CurrentUser,
}
