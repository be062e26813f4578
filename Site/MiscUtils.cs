/*
 * Finds a token-prefixed entry in a camera settings array, and picks or creates a randomly named
 * subfolder under a path.
 */
using System;
using System.IO;

public class MiscUtils
{
    public static string GetCamValue(string[] CamSettings, string sToken, bool bOptional)
    {
        // Index 0 is skipped, and the first entry starting with sToken wins; token "fps" in
        // "fps=25" gives "25".
        for( int i=1; i<CamSettings.Length; i++ )
        {
            if(CamSettings[i].IndexOf(sToken) == 0)
            {
                return CamSettings[i].Substring(sToken.Length+1);
            }
        }
        if(bOptional)
        {
            return "";
        }
        return "1";
    }
   
    public static string GetHLSFolder(string sPath)
    {
        Random rnd = new Random((int)DateTime.Now.Ticks);

        DirectoryInfo di = new DirectoryInfo(sPath);
        DirectoryInfo[] did = di.GetDirectories();
        if(did.Length >= 50)
        {
            // With 50 or more subfolders an existing one is reused, and sPath must end with a
            // separator because the new name is appended directly.
            int nIdx = rnd.Next(0, 49);
            return did[nIdx].Name; 
        }
        string sSubFolder = "";
        while(sSubFolder.Length < 8)
        {
            sSubFolder = sSubFolder + (char)rnd.Next(65, 90);
        }
        string fullPath = sPath + sSubFolder;
        Directory.CreateDirectory(fullPath);
        return sSubFolder;
    }
}
