// Stand-in for the modeling application's support library: record IDs, fields, the text
// manager, the event log and unit conversion. In memory, with only what the component calls
// and what the host needs to fill it.
using System;
using System.Collections.Generic;
using System.Resources;

namespace Syrofen.Support
{
    /// <summary>
    /// A list of database record IDs.
    /// </summary>
    public class HmIDCollection : List<int>
    {
    }

    /// <summary>
    /// A field of a table: one value per record ID.
    /// </summary>
    public interface IField
    {
        object GetValue(int id);
    }

    /// <summary>
    /// In-memory field. A record with no stored value reads as null.
    /// </summary>
    public class Field : IField
    {
        public object GetValue(int id)
        {
            object value;
            m_values.TryGetValue(id, out value);
            return value;
        }

        public void SetValue(int id, object value)
        {
            m_values[id] = value;
        }

        private Dictionary<int, object> m_values = new Dictionary<int, object>();
    }

    /// <summary>
    /// Gives the application's texts by key from the string tables that were added to it.
    /// </summary>
    public class TextManager
    {
        /// <summary>
        /// The text of the key in the first string table that holds it, or the key itself.
        /// </summary>
        public string this[string key]
        {
            get
            {
                foreach (ResourceManager stringTable in m_stringTables)
                {
                    string text = stringTable.GetString(key);
                    if (text != null)
                    {
                        return text;
                    }
                }
                return key;
            }
        }

        /// <summary>
        /// The text of the key with the arguments formatted into it.
        /// </summary>
        public string this[string key, string[] args]
        {
            get { return string.Format(this[key], args); }
        }

        public void AddStringTable(ResourceManager stringTable)
        {
            if (!m_stringTables.Contains(stringTable))
            {
                m_stringTables.Add(stringTable);
            }
        }

        public static TextManager Current { get { return m_current; } }

        private static TextManager m_current = new TextManager();

        private List<ResourceManager> m_stringTables = new List<ResourceManager>();
    }
}

namespace Syrofen.Support.Support
{
    /// <summary>
    /// The application's event log: one line per event on standard output.
    /// </summary>
    public class EventLogger
    {
        public void LogEvent(string message, bool isError)
        {
            Console.WriteLine((isError ? "ERROR: " : "INFO: ") + message);
        }

        public static EventLogger Instance { get { return m_instance; } }

        private static EventLogger m_instance = new EventLogger();
    }

    /// <summary>
    /// A table of support records, such as SCADA data sources.
    /// </summary>
    public interface ISupportElementManager
    {
        HmIDCollection ElementIDs();

        IField SupportElementField(string name);
    }

    /// <summary>
    /// In-memory table of support records with named fields.
    /// </summary>
    public class SupportElementManager : ISupportElementManager
    {
        public HmIDCollection ElementIDs()
        {
            var ids = new HmIDCollection();
            ids.AddRange(m_elementIDs);
            return ids;
        }

        /// <summary>
        /// The field of that name, or null where none was defined.
        /// </summary>
        public IField SupportElementField(string name)
        {
            Field field;
            m_fields.TryGetValue(name, out field);
            return field;
        }

        public void AddField(string name, Field field)
        {
            m_fields[name] = field;
        }

        /// <summary>
        /// Adds a record with its field values; a field not yet defined is added as a plain one.
        /// </summary>
        public void AddElement(int id, params (string FieldName, object Value)[] values)
        {
            m_elementIDs.Add(id);
            foreach (var value in values)
            {
                if (!m_fields.ContainsKey(value.FieldName))
                {
                    AddField(value.FieldName, new Field());
                }
                m_fields[value.FieldName].SetValue(id, value.Value);
            }
        }

        private List<int> m_elementIDs = new List<int>();
        private Dictionary<string, Field> m_fields = new Dictionary<string, Field>();
    }

    /// <summary>
    /// A field whose values are members of an enumerated type.
    /// </summary>
    public interface IEnumeratedField : IField
    {
        EnumeratedFieldType FieldType { get; }
    }

    /// <summary>
    /// One member of an enumerated type, with its notes.
    /// </summary>
    public interface IEnumeratedTypeMember
    {
        int EnumerationValue { get; }

        string Notes { get; }
    }

    /// <summary>
    /// In-memory enumerated field.
    /// </summary>
    public class EnumeratedField : Field, IEnumeratedField
    {
        public EnumeratedFieldType FieldType { get { return m_fieldType; } }

        private EnumeratedFieldType m_fieldType = new EnumeratedFieldType();
    }

    /// <summary>
    /// The members of an enumerated type, in the order they were added.
    /// </summary>
    public class EnumeratedFieldType
    {
        public IEnumeratedTypeMember[] GetEnumeratedTypeMembers()
        {
            return m_members.ToArray();
        }

        public void AddMember(int enumerationValue, string notes)
        {
            m_members.Add(new EnumeratedTypeMember(enumerationValue, notes));
        }

        private List<IEnumeratedTypeMember> m_members = new List<IEnumeratedTypeMember>();
    }

    /// <summary>
    /// In-memory enumerated type member.
    /// </summary>
    public class EnumeratedTypeMember : IEnumeratedTypeMember
    {
        public EnumeratedTypeMember(int enumerationValue, string notes)
        {
            m_enumerationValue = enumerationValue;
            m_notes = notes;
        }

        public int EnumerationValue { get { return m_enumerationValue; } }

        public string Notes { get { return m_notes; } }

        private int m_enumerationValue;
        private string m_notes;
    }
}

namespace Syrofen.Support.Units
{
    /// <summary>
    /// A unit of measure, as its size in the base unit of its dimension (pascal, cubic metre per
    /// second, metre).
    /// </summary>
    public class Unit
    {
        internal Unit(double sizeInBaseUnit)
        {
            m_sizeInBaseUnit = sizeInBaseUnit;
        }

        /// <summary>
        /// Converts a value given in the other unit of the same dimension to this unit.
        /// </summary>
        public double ConvertFrom(double value, Unit from)
        {
            return value * from.m_sizeInBaseUnit / m_sizeInBaseUnit;
        }

        /// <summary>
        /// No unit: a value that is not converted.
        /// </summary>
        public static Unit None { get { return m_none; } }

        private static Unit m_none = new Unit(1.0);

        private double m_sizeInBaseUnit;
    }

    /// <summary>
    /// Gives the one Unit instance of each unit index.
    /// </summary>
    public class UnitConversionManager
    {
        public enum UnitIndex
        {
            Pascals,
            Kilopascals,
            PoundsPerSquareInch,
            MetersH2O,
            CubicMetersPerSecond,
            LitersPerSecond,
            GallonsPerMinute,
            Meters,
            Feet
        }

        public Unit UnitAt(UnitIndex unitIndex)
        {
            return m_units[unitIndex];
        }

        public static UnitConversionManager Current { get { return m_current; } }

        private static UnitConversionManager m_current = new UnitConversionManager();

        private Dictionary<UnitIndex, Unit> m_units = new Dictionary<UnitIndex, Unit>
        {
            { UnitIndex.Pascals, new Unit(1.0) },
            { UnitIndex.Kilopascals, new Unit(1000.0) },
            { UnitIndex.PoundsPerSquareInch, new Unit(6894.757293) },
            { UnitIndex.MetersH2O, new Unit(9806.65) },
            { UnitIndex.CubicMetersPerSecond, new Unit(1.0) },
            { UnitIndex.LitersPerSecond, new Unit(0.001) },
            { UnitIndex.GallonsPerMinute, new Unit(0.0000630901964) },
            { UnitIndex.Meters, new Unit(1.0) },
            { UnitIndex.Feet, new Unit(0.3048) }
        };
    }
}
