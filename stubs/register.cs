// Stand-in for the mail client's own setup: registers stubs/maildata as its data folder the way
// the client does, under HKCU\Software\Rimarts\B2\Settings (Mono's registry here). Run from the
// project root: csharp stubs/register.cs
using Microsoft.Win32;
var key = Registry.CurrentUser.CreateSubKey(@"Software\Rimarts\B2\Settings");
key.SetValue("DataDir", System.IO.Path.GetFullPath("stubs/maildata"));
key.SetValue("CurMBox", "sample.mb");
key.Close();
