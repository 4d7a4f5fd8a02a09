using DORRIRIO.KeyModul;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Landezo
{
  /// <summary>
  /// This class handles any requests for an licence.
  /// </summary>
  class License : ViewModel.ViewModelBase
  {
    public static readonly License Instance = new License();
    static readonly KeyHelper KeyHelper = new KeyHelper();


    /// <summary>
    /// IsLicenced.
    /// </summary>
    private static bool _IsLicensed = false;
    /// <summary>
    /// The backing field is static, so every instance shares the same licence state. Only the
    /// instance that sets the value raises the change notification.
    /// </summary>
    public bool IsLicensed
    {
      get { return _IsLicensed; }
      set { _IsLicensed = value; OnPropertyChanged("IsLicensed"); }
    }

    /// <summary>
    ///  Full path of `license.txt`.
    /// </summary>
    static string LicenseFilePath => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + App.Product + "\\license.txt";

    /// <summary>
    /// Store license data in file.
    /// </summary>
    /// <param name="text">Readable text of licensed key.</param>
    public void Store(string text)
    {
      // Any failure in creating the folder or writing the file is swallowed, so the caller gets no
      // sign that storing failed.
      try
      {
        string aDir = Path.GetDirectoryName(LicenseFilePath);
        if (!Directory.Exists(aDir))
          Directory.CreateDirectory(aDir);
        File.WriteAllText(LicenseFilePath, text);
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Check keyfile if exists and license is verified.
    /// </summary>
    public void Load()
    {
      // Exceptions are swallowed, for example on a read failure. In that case IsLicensed keeps its
      // previous value and is not set to false.
      try
      {
        Trace.TraceInformation("Load license from " + LicenseFilePath);
        if (File.Exists(LicenseFilePath))
        {
          string aText = File.ReadAllText(LicenseFilePath);
          // The whole file text goes to the verifier unchanged, so whitespace or a trailing
          // newline from Store is part of what is checked.
          IsLicensed = KeyHelper.VerifyKey(KeyHelper.Target.PARALYDIRECT, aText);
          Trace.TraceInformation($"License is {IsLicensed}");
        }
        else
        {
          IsLicensed = false;
          Trace.TraceInformation("No license file");
        }
      }
      catch (Exception) { }
    }
  }
}
