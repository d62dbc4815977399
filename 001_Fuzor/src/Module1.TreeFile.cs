/*
 * Keeps one default tree file path between sessions in DefaultPlantingPath.ini, under the user's
 * Documents\Fuzor\CachedData folder, and creates those folders when they are missing. Saving
 * writes the path as a length-prefixed BinaryWriter string. Loading reads it with the matching
 * BinaryReader.ReadString, so the two formats must stay in step. Loading returns null when the ini
 * or the stored file is missing. Otherwise it hands the path to SyncBackManager and returns its
 * folder.
 */
using System;
using System.Linq.Expressions;
using System.Windows;
using Microsoft.Win32;
using System.IO;


internal partial class Module1
{
    internal static void SaveDefaultTreeFile(string szFileName)
    {
      string szDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
      string szFuzorPath = szDocumentsPath + "\\Fuzor\\";
      if (!Directory.Exists(szFuzorPath))
        Directory.CreateDirectory(szFuzorPath);
      string szCachedDataPath = szFuzorPath + "CachedData\\";
      if (!Directory.Exists(szCachedDataPath))
        Directory.CreateDirectory(szCachedDataPath);
      string szIniPath = szCachedDataPath + "DefaultPlantingPath.ini";
      FileStream output;
      // Deleting and then recreating the file means it holds only the newest path.
      if (!File.Exists(szIniPath))
      {
        output = File.Create(szIniPath);
      }
      else
      {
        File.Delete(szIniPath);
        output = File.Create(szIniPath);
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
        binaryWriter.Write(szFileName);
        output.Close();
      }
    }

    internal static string LoadDefaultTreeFile()
    {
      string szDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
      string szFuzorPath = szDocumentsPath + "\\Fuzor\\";
      if (!Directory.Exists(szFuzorPath))
        Directory.CreateDirectory(szFuzorPath);
      string szCachedDataPath = szFuzorPath + "CachedData\\";
      if (!Directory.Exists(szCachedDataPath))
        Directory.CreateDirectory(szCachedDataPath);
      string szIniPath = szCachedDataPath + "DefaultPlantingPath.ini";
      if (!File.Exists(szIniPath))
        return null;
      FileStream fileStream = File.OpenRead(szIniPath);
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
        // If the saved file has since been removed, the method returns null and does not pass the
        // path to SyncBackManager.
        if (!File.Exists(szFileName))
        {
          return null;
        }
        else
        {
          Fuzor.SyncBackManager.Get().SetDefaultTreePath(szFileName);
          // Keeps the text up to and including the last backslash, so C:\Trees\oak.tree gives
          // C:\Trees\.
          return szFileName.Substring(0, szFileName.LastIndexOf('\\')) + "\\";
        }
      }
    }
}
