/*
 * Adds output parameters to a command and renders the whole signature as indented text for a
 * consumer. GetStruct writes the name line, an inputs header and one line per input, then an
 * outputs header and one line per output, and closes with an extra end line. Inputs and outputs
 * appear in the order they were added.
 */
using System.Collections.Generic;

namespace DataSource
{
    public class DSService : DSCommand
    {          
        public List<DSCommandParameter> m_arrOutputParams = new List<DSCommandParameter>();

        public void AddOutputParameter(string strName, AttributeType type, string strDefaultValue, string strMinValue, string strMaxValue, string strStepValue)
        {
            DSCommandParameter p = new DSCommandParameter();
            p.m_strName = strName;
            p.m_type = type;
            p.m_strDefaultValue = strDefaultValue;
            p.m_strMinValue = strMinValue;
            p.m_strMaxValue = strMaxValue;
            p.m_strStep = strStepValue;
            m_arrOutputParams.Add(p);
        }

        public string GetDescription()
        {
            return m_strDescription;
        }

        public string GetStruct()
        {
            string strPlugin = "";

            // Each line starts with DataSource.m_strPrefixSeparator and ends with
            // DataSource.m_strEndLine. Nesting is shown by tabs: none for the name, one for a
            // header, two for a parameter.
            strPlugin += DataSource.m_strPrefixSeparator + m_strName + DataSource.m_strEndLine;

            strPlugin += "\t" + DataSource.m_strPrefixSeparator + "inputs" + DataSource.m_strEndLine;

            foreach (DSCommandParameter cp in m_arrInputParams)
            {
                // An input line is name:type:min:max:default. The step value is never written, and
                // an empty bound gives two colons in a row.
                strPlugin += "\t\t" + DataSource.m_strPrefixSeparator + cp.m_strName + ":" + DSUtils.AttributeType2String(cp.m_type) + ":" + cp.m_strMinValue + ":" + cp.m_strMaxValue + ":" + cp.m_strDefaultValue + DataSource.m_strEndLine;
            }

            {
                strPlugin += "\t" + DataSource.m_strPrefixSeparator + "outputs" + DataSource.m_strEndLine;
                foreach (DSCommandParameter cp in m_arrOutputParams)
                {
                    // Output lines have no default field, so they carry only name:type:min:max.
                    strPlugin += "\t\t" + DataSource.m_strPrefixSeparator + cp.m_strName + ":" + DSUtils.AttributeType2String(cp.m_type) + ":" + cp.m_strMinValue + ":" + cp.m_strMaxValue + DataSource.m_strEndLine;
                }
            }
            strPlugin += DataSource.m_strEndLine;
            return strPlugin;
        }

    }

}
