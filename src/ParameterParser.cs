/*
 * Splits a colon-separated parameter string into a list. "null" becomes an empty string, a
 * single-quoted item is URL-decoded without its quotes, and anything else is kept as is.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace PelraLor.Ads.WindowsPhone7.WPF
{
    class ParameterParser
    {
        /// <summary>
        /// One list is shared by all calls and cleared at the start of each, so a returned list is
        /// overwritten by the next Parser call.
        /// </summary>
        static List<string> parametersList = new List<string>();
        public static List<string> Parser(string strParameters)
        {
            parametersList.Clear();
            string[] strParams = strParameters.Split(':');
            int length = 0;
            foreach(string strItem in strParams)
            {
                length = strItem.Length;
                if (strItem.Equals("null"))
                {
                    parametersList.Add(string.Empty);
                }
                else if (length > 1 && strItem.Substring(0, 1).Equals("'") && strItem.Substring(length - 1).Equals("'"))
                {
                    // For example, "'a%20b':null:5" gives "a b", "", "5"; a lone quote has length
                    // 1 and is kept raw.
                    parametersList.Add(HttpUtility.UrlDecode(strItem.Substring(1, length - 2)));
                }
                else
                {
                    parametersList.Add(strItem);
                }
            }
            return parametersList;
        }
    }
}
