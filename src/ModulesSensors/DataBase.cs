/*
 * Holds one sensor reading per object for display. DataBase carries the name, bus address, packet
 * group name, a status and a receive count, and each subclass adds typed value fields that it
 * renders as ValueStr. Every value setter raises PropertyChanged for ValueStr rather than for its
 * own name, so a view bound to ValueStr re-reads the formatted text whenever any part of the value
 * changes. Clear resets Count and the value through their setters, so bound views also see the
 * reset.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace ModulesSensors
{
    /// <summary>
    /// Base of every entry that DataWork keeps in its list; it stores no value itself, and its
    /// ValueStr returns null.
    /// </summary>
    public class DataBase : INotifyPropertyChanged
    {
        public String Name { get; set; } = String.Empty;
        /// <summary>
        /// Together with PaketGroupName this identifies an entry: DataWork updates an entry only
        /// when both the group name and the address of the received packet match.
        /// </summary>
        public byte Address { get; set; } = 0;
        /// <summary>
        /// Only Count, Status and the ValueStr notifications reach bindings; Name and Address
        /// change without notification.
        /// </summary>
        public ushort Count
        {
            get { return count; }
            set
            {
                count = value;
                OnPropertyChanged("Count");
            }
        }
        private ushort count = 0;

        /// <summary>
        /// The group name that introduces this entry's item in a packet, the text before '=' in
        /// "T=0;21.5".
        /// </summary>
        public String PaketGroupName { get; set; } = String.Empty;
        public virtual String ValueStr
        {
            // Subclasses override this; when DataWork writes it into its log line, string
            // concatenation turns this null into empty text.
            get { return null; }
        }
        public int Status
        {
            get { return status; }
            set
            {
                status = value;
                OnPropertyChanged("Status");
            }
        }
        private int status = 0;
        #region Изменения данных
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The caller's name is filled in only when no argument is passed. Every caller here passes
        /// a name explicitly, which is required for the value setters because they announce
        /// ValueStr, not their own property.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
        /// <summary>
        /// Each override calls this first and then resets its own value through the setter, so both
        /// Count and ValueStr raise change notifications.
        /// </summary>
        public virtual void Clear()
        {
            Count = 0;
        }
    }

    public class DataBool : DataBase
    {
        private bool val = false;
        public bool Value
        {
            get { return val; }
            set
            {
                val = value;
                // The displayed text derives from val, so the change is announced for ValueStr,
                // the property the view reads.
                OnPropertyChanged("ValueStr");
            }
        }
        public override void Clear()
        {
            base.Clear();
            Value = false;
        }
        public override string ValueStr
        {
            get
            {
                // Same text as bool.ToString, which Convert.ToBoolean in DataWork can read back.
                return (val == false ? "False" : "True");
            }
        }
    }

    public class DataInt : DataBase
    {
        private int val = 0;
        public int Value
        {
            get { return val; }
            set
            {
                val = value;
                OnPropertyChanged("ValueStr");
            }
        }
        public override void Clear()
        {
            base.Clear();
            Value = 0;
        }
        public override string ValueStr
        {
            get
            {
                return val.ToString();
            }
        }
    }

    /// <summary>
    /// Three integer components received as three values of one packet item.
    /// </summary>
    public class DataInt3D : DataBase
    {
        private int val1 = 0;
        public int Value1
        {
            get { return val1; }
            set
            {
                val1 = value;
                OnPropertyChanged("ValueStr");
            }
        }
        private int val2 = 0;
        public int Value2
        {
            get { return val2; }
            set
            {
                val2 = value;
                OnPropertyChanged("ValueStr");
            }
        }
        private int val3 = 0;
        public int Value3
        {
            get { return val3; }
            set
            {
                val3 = value;
                OnPropertyChanged("ValueStr");
            }
        }
        public override void Clear()
        {
            base.Clear();
            Value1 = 0;
            Value2 = 0;
            Value3 = 0;
        }
        public override string ValueStr
        {
            get
            {
                // Components joined by ';' with no spaces, e.g. 1, -2 and 3 give "1;-2;3".
                return val1.ToString() + ";" + val2.ToString() + ";" + val3.ToString();
            }
        }
    }
    /// <summary>
    /// Single-precision reading that DataWork parses with the invariant culture.
    /// </summary>
    public class DataFloat : DataBase
    {
        private float val = 0;
        public float Value
        {
            get { return val; }
            set
            {
                val = value;
                OnPropertyChanged("ValueStr");
            }
        }
        public override void Clear()
        {
            base.Clear();
            Value = 0;
        }
        public override string ValueStr
        {
            get
            {
                // Always four decimals in the current culture, e.g. 21.5 gives "21.5000", or
                // "21,5000" where the decimal separator is a comma.
                return val.ToString("F4");
            }
        }
    }

    /// <summary>
    /// Three double components; unlike DataFloat, they are displayed with default formatting and no
    /// fixed decimal count.
    /// </summary>
    public class DataFloat3D : DataBase
    {
        private double val1 = 0;
        public double Value1
        {
            get { return val1; }
            set
            {
                val1 = value;
                OnPropertyChanged("ValueStr");
            }
        }
        private double val2 = 0;
        public double Value2
        {
            get { return val2; }
            set
            {
                val2 = value;
                OnPropertyChanged("ValueStr");
            }
        }
        private double val3 = 0;
        public double Value3
        {
            get { return val3; }
            set
            {
                val3 = value;
                OnPropertyChanged("ValueStr");
            }
        }
        public override void Clear()
        {
            base.Clear();
            Value1 = 0;
            Value2 = 0;
            Value3 = 0;
        }
        public override string ValueStr
        {
            get
            {
                // Components joined by " ; " with spaces, e.g. 0.5, 1 and -2 give "0.5 ; 1 ; -2"
                // in the current culture.
                return val1.ToString() + " ; " + val2.ToString() + " ; " + val3.ToString();
            }
        }
    }

    /// <summary>
    /// Raw byte value; DataWork neither creates nor fills this type, so its value is only set from
    /// other code.
    /// </summary>
    public class DataBytes : DataBase
    {
        private byte[] val = null;
        public byte[] Value
        {
            get { return val; }
            set
            {
                val = value;
                OnPropertyChanged("ValueStr");
            }
        }
        public override void Clear()
        {
            base.Clear();
            Value = null;
        }
        /// <summary>
        /// BitConverter writes hyphen-separated hex pairs, e.g. { 0x0A, 0xFF } gives "0A-FF".
        /// </summary>
        public override string ValueStr
        {
            get
            {
                // Empty while there is no value, initially and after Clear.
                return (val == null ? String.Empty : BitConverter.ToString(val));
            }
        }
    }

    public class DataString : DataBase
    {
        /// <summary>
        /// Value must not be set to null, because ValueStr calls ToString on it; Clear resets it to
        /// empty rather than null.
        /// </summary>
        private string val = String.Empty;
        public string Value
        {
            get { return val; }
            set
            {
                val = value;
                OnPropertyChanged("ValueStr");
            }
        }
        public override void Clear()
        {
            base.Clear();
            Value = string.Empty;
        }
        public override string ValueStr
        {
            get
            {
                return val.ToString();
            }
        }
    }
}
