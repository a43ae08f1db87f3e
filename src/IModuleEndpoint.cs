/*
 * Declares a contract for looking up an integer module id by module name.
 */
namespace Ixvera.Proglibs.Ipc2
{
    public interface IModuleEndpoint
    {
        int GetModuleId(string moduleName);
    }
}
