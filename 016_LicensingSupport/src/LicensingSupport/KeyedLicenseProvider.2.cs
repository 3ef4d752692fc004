using System;
using System.Text;
#if !PocketPC
using System.Management;
#endif
using System.ComponentModel;
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Forms;

namespace LicensingSupport
{
    partial class KeyedLicenseProvider : LicenseProvider
    {
        private string GetAssemblyAttribute(Assembly Assembly, Type Attribute)
        {
            try
            {
                if (Attribute == typeof(AssemblyCompanyAttribute))
                {
                    AssemblyCompanyAttribute Company = (AssemblyCompanyAttribute)Assembly.GetCustomAttributes(Attribute, false)[0];
                    return Company.Company.ToString();
                }
                if (Attribute == typeof(AssemblyCopyrightAttribute))
                {
                    AssemblyCopyrightAttribute Copyright = (AssemblyCopyrightAttribute)Assembly.GetCustomAttributes(Attribute, false)[0];
                    return Copyright.Copyright.ToString();
                }
                if (Attribute == typeof(AssemblyDescriptionAttribute))
                {
                    AssemblyDescriptionAttribute Description = (AssemblyDescriptionAttribute)Assembly.GetCustomAttributes(Attribute, false)[0];
                    return Description.Description.ToString();
                }
                if (Attribute == typeof(AssemblyProductAttribute))
                {
                    AssemblyProductAttribute Product = (AssemblyProductAttribute)Assembly.GetCustomAttributes(Attribute, false)[0];
                    return Product.Product.ToString();
                }
                if (Attribute == typeof(AssemblyTitleAttribute))
                {
                    AssemblyTitleAttribute Title = (AssemblyTitleAttribute)Assembly.GetCustomAttributes(Attribute, false)[0];
                    return Title.Title.ToString();
                }
                if (Attribute == typeof(AssemblyTrademarkAttribute))
                {
                    AssemblyTrademarkAttribute Trademark = (AssemblyTrademarkAttribute)Assembly.GetCustomAttributes(Attribute, false)[0];
                    return Trademark.Trademark.ToString();
                }
                if (Attribute == typeof(AssemblyVersionAttribute))
                {
                    Version Version = Assembly.GetName().Version;
                    return Version.ToString().Replace(TextLookup.LookupTable.QuITZc9km(1564), "").Replace(TextLookup.LookupTable.QuITZc9km(1572), "");
                }
                if (Attribute == typeof(AssemblyName))
                {
                    return Assembly.GetName().Name;
                }
            }
            catch
            {
                return "";
            }
            return "";

        }

        internal static void ShowMessage(string message)
        {
            try
            {
                try
                {
                    Type[] AssemblyTypes = typeof(KeyedLicenseProvider).Assembly.GetTypes();

                    for (int i = 0; i < AssemblyTypes.Length; i++)
                    {
                        object[] Attributes = AssemblyTypes[i].GetCustomAttributes(false);
                        foreach (object Attribute in Attributes)
                        {
                            if (Attribute.GetType().FullName == "k6VsQQoti51TBn6Pmt.zJk5QX404n4ebeFmlE")
                            {
                                AssemblyTypes[i].InvokeMember(TextLookup.LookupTable.QuITZc9km(1578), BindingFlags.InvokeMethod, null, null, new object[] { message });
                                return;
                            }
                        }
                    }
                }
                catch (Exception)
                { }

                try
                {
                    MessageBox.Show(message);
                }
                catch (Exception)
                {
                    LogMessage(TextLookup.LookupTable.QuITZc9km(1604) + message + TextLookup.LookupTable.QuITZc9km(1684));
                }
            }
            catch (Exception)
            { }
        }

        internal static void LogMessage(string txt)
        {
        }

        private static string GetAssemblyLocation()
        {
            try
            {
                if (cachedLocation == null)
                {
                    Assembly Assembly = Assembly.GetEntryAssembly();
                    if (Assembly == null)
                    {
                        try
                        {
                            StringBuilder programPath = new StringBuilder(260);
                            uint result = sthirESTIR(IntPtr.Zero, programPath, programPath.Capacity);
                            cachedLocation = Path.GetFullPath(programPath.ToString());
                            return cachedLocation;
                        }
                        catch
                        {
                            string CodeBase = Assembly.EscapedCodeBase;
                            Uri Uri = new Uri(CodeBase);
                            if (Uri.Scheme == TextLookup.LookupTable.QuITZc9km(1714))
                            {
                                cachedLocation = UriToLocalPath(CodeBase);
                            }
                            else
                            {
                                cachedLocation = Uri.ToString();
                            }
                            return cachedLocation;
                        }
                    }
                    string CodeBase1 = Assembly.EscapedCodeBase;
                    Uri Uri1 = new Uri(CodeBase1);
                    if (Uri1.Scheme == TextLookup.LookupTable.QuITZc9km(1714))
                    {
                        cachedLocation = UriToLocalPath(CodeBase1);
                    }
                    else
                    {
                        cachedLocation = Uri1.ToString();
                    }
                }
                return cachedLocation;
            }
            catch
            {
                return "";
            }
        }
        internal static string UriToLocalPath(string URL)
        {
            Uri Uri = new Uri(URL);
            return Uri.LocalPath + Uri.Fragment;
        }
        internal static string ComputeFirstKey(bool IsWait, bool HWD, bool Domain, bool Account, bool Kind, bool Date, bool Serial)
        {
            object Lock0 = null;
            bool MyLockTaken = false;
            try
            {
                Monitor.Enter(Lock0 = SyncRoot, ref MyLockTaken);
                if (Serial && cachedTokenFirst != null && cachedTokenFirst.Length >= 29)
                {
                    return ExtractKeySegments(cachedTokenFirst, IsWait, HWD, Domain, Account, Kind, Date);
                }

                string MySerial1 = "";



                if (Kind)
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(I6mtTbobc1()));
                    MySerial1 = Bytes[3].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[11].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
                }
                else
                {
                    MySerial1 = TextLookup.LookupTable.QuITZc9km(1734);
                }

                if (IsWait)
                {
                    DateTime MyDateCreate = DateTime.Now;
                    bool MyDateCreate2 = DateTime.Now > MyDateCreate;

                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(ay8tAPPZ53()));
                    MySerial1 += Bytes[3].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[11].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
                }
                else
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(MySerial1));
                    MySerial1 += Bytes[6].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[7].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
                }

                if (HWD)
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(Xf1tbyswKN()));
                    MySerial1 += Bytes[3].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[11].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
                }
                else
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(MySerial1));
                    MySerial1 += Bytes[15].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[7].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
                }

                if (Domain)
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(kd9tPuXCpu()));
                    MySerial1 += Bytes[3].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[11].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
                }
                else
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(MySerial1));
                    MySerial1 += Bytes[2].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[14].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
                }

                if (Account)
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(uyhtK8AceR()));
                    MySerial1 += Bytes[3].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[11].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
                }
                else
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(MySerial1));
                    MySerial1 += Bytes[1].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[9].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
                }

                if (Date)
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(gCwtZVR57Y()));
                    MySerial1 += Bytes[3].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[11].ToString(TextLookup.LookupTable.QuITZc9km(1726));
                }
                else
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(MySerial1));
                    MySerial1 += Bytes[6].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[8].ToString(TextLookup.LookupTable.QuITZc9km(1726));
                }

                return MySerial1;
            }
            finally
            {
                if (MyLockTaken)
                {
                    Monitor.Exit(Lock0);
                }
            }
        }
        internal static string GetKeyPrefix()
        {
            return TextLookup.LookupTable.QuITZc9km(230);
        }
        internal static string GetKeyMode()
        {
            return TextLookup.LookupTable.QuITZc9km(1748);
        }
        internal static string ComputeKey(bool IsWait, bool HWD, bool Domain, bool Account, bool Kind, bool Date)
        {
            if (GetKeyMode() == TextLookup.LookupTable.QuITZc9km(1748))
            {
                return ComputeSecondKey(IsWait, HWD, Domain, Account, Kind, Date, true);
            }
            else
            {
                return gYZinad7jh(IsWait, HWD, Domain, Account, Kind, Date, true);
            }
        }
        internal static string ComputeSecondKey(bool IsWait, bool HWD, bool Domain, bool Account, bool Kind, bool Date, bool Serial)
        {
            object Lock0 = null;
            bool MyLockTaken = false;
            try
            {
                Monitor.Enter(Lock0 = SyncRoot, ref MyLockTaken);
                if (Serial && cachedTokenSecond != null && cachedTokenSecond.Length >= 29)
                {
                    return ExtractKeySegments(cachedTokenSecond, IsWait, HWD, Domain, Account, Kind, Date);
                }

                string MySerial1 = "";



                if (Kind)
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(I6mtTbobc1()));
                    MySerial1 = Bytes[3].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[11].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
                }
                else
                {
                    MySerial1 = TextLookup.LookupTable.QuITZc9km(1734);
                }

                if (IsWait)
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(ay8tAPPZ53()));
                    MySerial1 += Bytes[3].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[11].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
                }
                else
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(MySerial1));
                    MySerial1 += Bytes[6].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[7].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
                }

                if (HWD)
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(Xf1tbyswKN()));
                    MySerial1 += Bytes[3].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[11].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
                }
                else
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(MySerial1));
                    MySerial1 += Bytes[15].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[7].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
                }

                if (Domain)
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(kd9tPuXCpu()));
                    MySerial1 += Bytes[3].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[11].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
                }
                else
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(MySerial1));
                    MySerial1 += Bytes[2].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[14].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
                }

                if (Account)
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(jVNt2WETY8()));
                    MySerial1 += Bytes[3].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[11].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
                }
                else
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(MySerial1));
                    MySerial1 += Bytes[1].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[9].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
                }

                if (Date)
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(gCwtZVR57Y()));
                    MySerial1 += Bytes[3].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[11].ToString(TextLookup.LookupTable.QuITZc9km(1726));
                }
                else
                {
                    byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(MySerial1));
                    MySerial1 += Bytes[6].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[8].ToString(TextLookup.LookupTable.QuITZc9km(1726));
                }

                return MySerial1;
            }
            finally
            {
                if (MyLockTaken)
                {
                    Monitor.Exit(Lock0);
                }
            }
        }
        internal static string ExtractKeySegments(string Serial, bool IsWait, bool HWD, bool Domain, bool Account, bool Kind, bool Date)
        {
            string MySerial1 = "";

            if (Kind)
            {
                MySerial1 = Serial.Substring(0, 4) + TextLookup.LookupTable.QuITZc9km(60);
            }
            else
            {
                MySerial1 = TextLookup.LookupTable.QuITZc9km(1734);
            }

            if (IsWait)
            {
                MySerial1 += Serial.Substring(5, 4) + TextLookup.LookupTable.QuITZc9km(60);
            }
            else
            {
                byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(MySerial1));
                MySerial1 += Bytes[6].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[7].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
            }

            if (HWD)
            {
                MySerial1 += Serial.Substring(10, 4) + TextLookup.LookupTable.QuITZc9km(60);
            }
            else
            {
                byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(MySerial1));
                MySerial1 += Bytes[15].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[7].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
            }

            if (Domain)
            {
                MySerial1 += Serial.Substring(15, 4) + TextLookup.LookupTable.QuITZc9km(60);
            }
            else
            {
                byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(MySerial1));
                MySerial1 += Bytes[2].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[14].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
            }

            if (Account)
            {
                MySerial1 += Serial.Substring(20, 4) + TextLookup.LookupTable.QuITZc9km(60);
            }
            else
            {
                byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(MySerial1));
                MySerial1 += Bytes[1].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[9].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + TextLookup.LookupTable.QuITZc9km(60);
            }

            if (Date)
            {
                MySerial1 += Serial.Substring(25, 4);
            }
            else
            {
                byte[] Bytes = TextLookup.LookupTable.fFrS6tZ3R(Encoding.Unicode.GetBytes(MySerial1));
                MySerial1 += Bytes[6].ToString(TextLookup.LookupTable.QuITZc9km(1726)) + Bytes[8].ToString(TextLookup.LookupTable.QuITZc9km(1726));
            }

            return MySerial1;
        }

    }
}
