/*
 * Loads a UTF-16 text file into per-language phrase tables and answers phrase lookups and language
 * listings from them. A line such as "<English>" opens a section, and each following "tag text"
 * line adds a phrase to it. Load must run first, because only Load fills the dictionary.
 */
using System;
using System.Linq;
using System.Web.Configuration;
using System.Collections;
using System.IO;

public class MultiLang
{
    /// <summary>
    /// Maps a language name to a Hashtable of tag to phrase.
    /// </summary>
    private Hashtable m_Dictionary = new Hashtable();

    public bool Load(string sFilePath)
    {
        string         sLine;

        try
        {
            Hashtable      htPhrases = null;
            char[]         separators = { '<', '>' };

            using (StreamReader sr = new StreamReader(sFilePath, System.Text.Encoding.Unicode))
            {
                while((sLine = sr.ReadLine()) != null)
                {
                    sLine = sLine.Trim();
                    if(sLine.Length == 0)
                    {
                        continue;
                    }

                    if(sLine[0] == '<')
                    {
                        // Strips all leading and trailing angle brackets, so "<English>" becomes
                        // the key "English".
                        sLine = sLine.Trim(separators);
                        htPhrases = new Hashtable();
                        if(!m_Dictionary.Contains(sLine))
                        {
                            m_Dictionary.Add(sLine, htPhrases);
                        }
                        continue;
                    }

                    // The tag is the text up to the first space; lines with no space, or lines
                    // before any section header, are dropped.
                    int nPos = sLine.IndexOf(" ");
                    if(nPos != -1)
                    {
                        string sTag, sEntry;

                        sTag = sLine.Substring(0, nPos);
                        sEntry = sLine.Substring(nPos+1);
                        sEntry = sEntry.Trim(); 
                        if(htPhrases != null)
                        {
                            // A repeated tag within one section makes Add throw, which ends the
                            // load with false but keeps whatever was read before it.
                            htPhrases.Add(sTag, sEntry);
                        }
                    }
                    
                }
            }

        }
        catch
        {
            return false;
        }

        return true;
    }


    public string GetString(string sEntry, string sLanguage, string sOnNotFoundValue)
    {
        string sRet = "";
        try
        {
            // A null language or entry makes Contains throw, and the catch then leaves the empty
            // string rather than sOnNotFoundValue.
            if(m_Dictionary.Contains(sLanguage))
            {
                Hashtable htPhrases = (Hashtable)m_Dictionary[sLanguage];
                if(htPhrases.Contains(sEntry))
                {
                    sRet = (string)htPhrases[sEntry];
                }
                else
                {
                    sRet = sOnNotFoundValue;
                }
            }
            else
            {
                sRet = sOnNotFoundValue;
            }
        }
        catch
        {
        }

        return sRet;
    }

    public string[] GetAvailableLanguages()
    {
        if(m_Dictionary.Count == 0)
        {
            return new string[0];
        }

        string[] sLangArray = new string[m_Dictionary.Count];

        try
        {
            int nIdx = 0;
            // The order follows Hashtable enumeration, not the order of the sections in the file.
            foreach (string sKey in m_Dictionary.Keys)
            {
                sLangArray.SetValue(sKey, nIdx++);
            }
        }
        catch
        {
        }

        return sLangArray;
    }
}
