using System;
using System.Linq.Expressions;
using System.Windows;
using Microsoft.Win32;
using System.IO;


internal partial class Module1
{
    internal static void SaveDefaultTreeFile(string szFileName)
    {
      string path1 = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
      string path1_1 = path1 + "\\Fuzor\\";
      if (!Directory.Exists(path1_1))
        Directory.CreateDirectory(path1_1);
      string path2 = path1_1 + "CachedData\\";
      if (!Directory.Exists(path2))
        Directory.CreateDirectory(path2);
      string path = path2 + "DefaultPlantingPath.ini";
      FileStream output;
      if (!File.Exists(path))
      {
        output = File.Create(path);
      }
      else
      {
        // Any earlier path is replaced, so only the latest choice is remembered.
        File.Delete(path);
        output = File.Create(path);
      }
      if (output == null)
        return;
      BinaryWriter binaryWriter = new BinaryWriter(output);
      if (binaryWriter == null)
      {
        output.Close();
      }
      else
      {
        // Writes a length-prefixed binary string, not text lines despite the .ini name.
        // LoadDefaultTreeFile reads it back with ReadString, so both sides must keep this format.
        binaryWriter.Write(szFileName);
        output.Close();
      }
    }

    internal static string LoadDefaultTreeFile()
    {
      string path1 = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
      string str = path1 + "\\Fuzor\\";
      if (!Directory.Exists(str))
        Directory.CreateDirectory(str);
      string path1_1 = str + "CachedData\\";
      if (!Directory.Exists(path1_1))
        Directory.CreateDirectory(path1_1);
      string path2 = path1_1 + "DefaultPlantingPath.ini";
      if (!File.Exists(path2))
        return null;
      FileStream fileStream = File.OpenRead(path2);
      if (fileStream == null)
        return null;
      BinaryReader binaryReader = new BinaryReader(fileStream);
      if (binaryReader == null)
      {
        fileStream.Close();
        return null;
      }
      else
      {
        string szFileName;
        // Closed once read, so a short or broken file, or a failure below, leaves it unlocked.
        using (fileStream)
          szFileName = binaryReader.ReadString();
        // A remembered file that no longer exists gives null and is not registered.
        if (!File.Exists(szFileName))
        {
          return null;
        }
        else
        {
          Fuzor.SyncBackManager.Get().SetDefaultTreePath(szFileName);
          // Returns the folder with a trailing backslash, e.g. "C:\Plants\oak.dat" gives
          // "C:\Plants\".
          return szFileName.Substring(0, szFileName.LastIndexOf('\\')) + "\\";
        }
      }
    }
}
