using System;

namespace ZallaNix
{
    /// <summary>
    /// Names the TSV column a TsvConvertable property is read from.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property )]
    public class TsvColumnName : Attribute
    {
        public string colName;

        public TsvColumnName( string colName )
        {
            this.colName = colName;
        }
    }
}
