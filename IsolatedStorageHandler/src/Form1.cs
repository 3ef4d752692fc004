using System.IO.IsolatedStorage;

namespace IsolatedStorageHandler
{
    /// <summary>
    /// The isolated store of this assembly, in which the workstation records the profiles it has
    /// loaded; Iso clears the same store.
    /// </summary>
    public static class Form1
    {
        public static IsolatedStorageFile Get(bool useMachine)
        {
            return useMachine ? IsolatedStorageFile.GetMachineStoreForAssembly() : IsolatedStorageFile.GetUserStoreForAssembly();
        }
    }
}
