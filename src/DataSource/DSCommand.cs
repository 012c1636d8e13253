/*
 * Describes one command as a name, a description, a call kind, a display kind and an ordered list
 * of typed input parameters. AddInputParameter packs its arguments into a new parameter record and
 * appends it, so parameters keep the order in which they were added.
 */
using System.Collections.Generic;

namespace DataSource
{
    public class DSCommand
    {
        public class DSCommandParameter
        {
            public string m_strName;
            /// <summary>
            /// A parameter's type defaults to string, and its bounds, default and step default to
            /// empty text.
            /// </summary>
            public AttributeType m_type = AttributeType.AT_string;
            public string m_strDefaultValue = "";
            public string m_strMinValue = "";
            public string m_strMaxValue = "";
            public string m_strStep = "";
        }

        public enum DSCommandCallType
        {
            sync, async, config
        }

        public enum DSDisplayType
        {
            withoutDisplay, withDisplay
        }

        public DSDisplayType m_displayType;

        public DSCommandCallType m_cmdCallType;

        public string m_strDescription = "";

        public string m_strName = "";

        public List<DSCommandParameter> m_arrInputParams = new List<DSCommandParameter>();

        /// <summary>
        /// Names are not checked, so adding the same name twice gives two entries.
        /// </summary>
        public void AddInputParameter(string strName, AttributeType type, string strDefaultValue, string strMinValue, string strMaxValue, string strStepValue)
        {
            DSCommandParameter p = new DSCommandParameter();
            p.m_strName = strName;
            p.m_type = type;
            p.m_strDefaultValue = strDefaultValue;
            p.m_strMinValue = strMinValue;
            p.m_strMaxValue = strMaxValue;
            p.m_strStep = strStepValue;
            m_arrInputParams.Add(p);
        }
    }

}
