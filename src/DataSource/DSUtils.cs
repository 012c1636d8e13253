/*
 * Converts AttributeType values to and from text names and groups them into string and BLOB
 * families. AttributeType2String and String2AttributeType round-trip the ten named members. The
 * parser also accepts the enum member spellings, such as "AT_int". Type2AttributeType maps a type
 * name to string, int or double by its prefix. IsBLOB and IsString let callers branch on a whole
 * family instead of testing each variant.
 */
using System;
using System.Net.Sockets;

namespace DataSource
{
    public static class DSUtils
    {

        /// <summary>
        /// Each member maps to one fixed name; for example, AT_BLOB_img gives "BLOB.IMG" and
        /// AT_string_ID gives "string.ID". A value outside the ten cases matches no branch and
        /// returns the initial empty string.
        /// </summary>
        public static string AttributeType2String( AttributeType at )
        {
            string      str     = "";

            switch( at )
            {
                case AttributeType.AT_string:
                    str     = "string";
                    break;
                case AttributeType.AT_string_ID:
                    str     = "string.ID";
                    break;
                case AttributeType.AT_string_Timestamp:
                    str     = "string.Timestamp";
                    break;
                case AttributeType.AT_string_FileName:
                    str     = "string.FileName";
                    break;
                case AttributeType.AT_string_URL:
                    str     = "string.URL";
                    break;
                case AttributeType.AT_BLOB:
                    str     = "BLOB";
                    break;
                case AttributeType.AT_BLOB_img:
                    str     = "BLOB.IMG";
                    break;
                case AttributeType.AT_int:
                    str     = "int";
                    break;
                case AttributeType.AT_double:
                    str     = "double";
                    break;
                case AttributeType.AT_array:
                    str     = "array";
                    break;
            }

            return str;
        }

        /// <summary>
        /// Matching is exact and case-sensitive. Text that matches no case, including "", "Int" or
        /// null, falls through to AT_string, so a misspelled name silently becomes a plain string
        /// instead of failing.
        /// </summary>
        public static AttributeType String2AttributeType( string strType )
        {
            AttributeType   at      = AttributeType.AT_string;

            switch( strType )
            {
                case "string":
                    at      = AttributeType.AT_string;
                    break;
                case "string.ID":
                    at      = AttributeType.AT_string_ID;
                    break;
                case "string.Timestamp":
                    at      = AttributeType.AT_string_Timestamp;
                    break;
                case "string.FileName":
                    at      = AttributeType.AT_string_FileName;
                    break;
                case "string.URL":
                    at      = AttributeType.AT_string_URL;
                    break;
                case "BLOB":
                    at      = AttributeType.AT_BLOB;
                    break;
                case "BLOB.IMG":
                    at      = AttributeType.AT_BLOB_img;
                    break;
                case "int":
                    at      = AttributeType.AT_int;
                    break;
                case "double":
                    at      = AttributeType.AT_double;
                    break;
                case "array":
                    at      = AttributeType.AT_array;
                    break;
                // This second group accepts the enum identifiers themselves, so "AT_double" and
                // "double" both yield AT_double.
                case "AT_string":
                    at      = AttributeType.AT_string;
                    break;
                case "AT_string_FileName":
                    at      = AttributeType.AT_string_FileName;
                    break;
                case "AT_string_ID":
                    at      = AttributeType.AT_string_ID;
                    break;
                case "AT_string_Timestamp":
                    at      = AttributeType.AT_string_Timestamp;
                    break;
                case "AT_string_URL":
                    at      = AttributeType.AT_string_URL;
                    break;
                case "AT_BLOB":
                    at      = AttributeType.AT_BLOB;
                    break;
                case "AT_BLOB_img":
                    at      = AttributeType.AT_BLOB_img;
                    break;
                case "AT_int":
                    at      = AttributeType.AT_int;
                    break;
                case "AT_double":
                    at      = AttributeType.AT_double;
                    break;
                case "AT_array":
                    at      = AttributeType.AT_array;
                    break;
            }

            return at;
        }

        /// <summary>
        /// Matching is by case-sensitive prefix: "Int32" and "Int64" give AT_int, and "Double"
        /// gives AT_double. "String" gives AT_string, as does any other text such as "Boolean" or
        /// lower-case "int". A null argument throws on StartsWith.
        /// </summary>
        public static AttributeType Type2AttributeType( string strType )
        {
            AttributeType   at      = AttributeType.AT_string;

            if( strType.StartsWith("String") )
            {
                at      = AttributeType.AT_string;
            }
            else if( strType.StartsWith("Int") )
            {
                at      = AttributeType.AT_int;
            }
            else if( strType.StartsWith("Double") )
            {
                at      = AttributeType.AT_double;
            }

            return at;
        }

        /// <summary>
        /// Only AT_BLOB and AT_BLOB_img count as binary; every other member returns false.
        /// </summary>
        public static bool IsBLOB( AttributeType attributeType )
        {
            if( attributeType == AttributeType.AT_BLOB ||
                attributeType == AttributeType.AT_BLOB_img )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The five string variants return true; int, double, array and both BLOB types return
        /// false.
        /// </summary>
        public static bool IsString( AttributeType attributeType )
        {
            if( attributeType == AttributeType.AT_string ||
                attributeType == AttributeType.AT_string_ID ||
                attributeType == AttributeType.AT_string_Timestamp ||
                attributeType == AttributeType.AT_string_FileName ||
                attributeType == AttributeType.AT_string_URL )
            {
                return true;
            }

            return false;
        }
    }
}
