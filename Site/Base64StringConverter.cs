/*
 * Round-trips text through Base64 using UTF-16 little-endian bytes, so FromBase64 restores only
 * strings encoded the same way, such as those ToBase64 returns.
 */
using System;

public class Base64StringConverter
{
    public static string FromBase64(string sBase64)
    {
        Byte[] b = Convert.FromBase64String(sBase64);
        System.Text.UnicodeEncoding u = new System.Text.UnicodeEncoding();
        char [] t = u.GetChars(b);
        return new string(t);
    }

    public static string ToBase64(string sInput)
    {
        System.Text.UnicodeEncoding u = new System.Text.UnicodeEncoding();
        Byte[] b = u.GetBytes(sInput.ToCharArray());
        return Convert.ToBase64String(b);
    }
}
