/// <summary>
/// Holds one compile-time constant, the module name string "IPC2".
/// </summary>
internal struct Defines
{
    public const string ModuleName = "IPC2";
}
