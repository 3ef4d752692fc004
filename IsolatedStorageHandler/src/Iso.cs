/*
 * Deletes .NET isolated storage chosen by the first command-line argument: "sam" removes only this
 * assembly's user and machine stores, "car" every user-scope store, "mag" every machine-scope
 * store, and "all" both scopes. Each removal has its own try block, so one failure doesn't stop
 * the next, and Main returns 0 whatever happens.
 */
using System;

using System.Windows.Forms;
using System.IO.IsolatedStorage;

namespace IsolatedStorageHandler
{
    static class Iso
    {

        [STAThread]
        static int Main(string[] args)
        {

            // Each check tests args.Length first, so running with no arguments, or with an
            // unmatched word, does nothing.
            if (args.Length != 0 && args[0].Equals("sam")) 
            {
                Remove();
            }

            if (args.Length != 0 && args[0].Equals("car"))
            {
                RemoveAll1();
            }

            if (args.Length != 0 && args[0].Equals("mag"))
            {
                RemoveAll2();
            }

            if (args.Length != 0 && args[0].Equals("all"))
            {
                RemoveAll();
            }

            return 0;
        }

        public static void Remove()
        {
            try
            {
                IsolatedStorageFile isoStore =
                IsolatedStorageFile.GetUserStoreForAssembly();
                isoStore.Remove();
            }
            catch (System.Exception exc)
            {
                Console.WriteLine(exc.Message);
            }
            // A separate try lets the machine store still be removed when the user store fails.
            try
            {
                System.IO.IsolatedStorage.IsolatedStorageFile isoStore1 = System.IO.IsolatedStorage.IsolatedStorageFile.GetMachineStoreForAssembly();
                isoStore1.Remove();
            }
            catch (System.Exception exc1)
            {
                Console.WriteLine(exc1.Message);
            }


        }


        public static void RemoveAll()
        {
            try
            {
                // The static Remove(scope) deletes every store in that scope, not just this
                // assembly's; errors here are swallowed silently, unlike in Remove().
                IsolatedStorageFile.Remove(IsolatedStorageScope.User);
            }
            catch { }

            try
            {
                IsolatedStorageFile.Remove(IsolatedStorageScope.Machine);
            }
            catch { }
        }
        public static void RemoveAll1()
        {
            try
            {
                IsolatedStorageFile.Remove(IsolatedStorageScope.User);
            }
            catch { }
        }
        public static void RemoveAll2()
        {
            try
            {
                IsolatedStorageFile.Remove(IsolatedStorageScope.Machine);
            }
            catch { }

        }
    }
}
