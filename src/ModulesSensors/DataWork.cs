/*
 * Keeps the observable list of sensor entries shown in a ListView and updates it from received
 * text packets. InfoProcess reads description packets: it creates one typed entry for each new
 * pair of group name and address, and it only refreshes the status of pairs it already knows.
 * DataProcess reads data packets: it stores the value, the status and an incremented count in each
 * matching entry, then appends a timestamped snapshot of all entries to Data.txt. DataProcess
 * never adds entries, so an item is ignored until InfoProcess has created its entry. Both methods
 * end with CmnMain.Processed, without which the serial receiver accepts no further packet.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using XUtils.Communs;
using XUtils.Protocol;

namespace ModulesSensors
{
    public class DataWork
    {
        /// <summary>
        /// The same collection instance stays bound to the view after Init, so later adds and value
        /// changes appear without rebinding.
        /// </summary>
        public ObservableCollection<DataBase> data = new ObservableCollection<DataBase>();
        /// <summary>
        /// With CRC checking off, parsing only rejects blank text and reads the address.
        /// </summary>
        private Protocol05.PaketInOut paketReceive = new Protocol05.PaketInOut() { CheckCRC = false };

        /// <summary>
        /// Must run before packets arrive for the entries to be visible; it binds the collection
        /// itself, not a copy of it.
        /// </summary>
        public void Init(ListView lvData)
        {
            lvData.ItemsSource = data;
        }

        /// <summary>
        /// Resets the values and counts but keeps every entry, so later data packets still find
        /// their matches.
        /// </summary>
        public void DataClear()
        {
            foreach (DataBase dv in data)
            {
                dv.Clear();
            }
        }

        public void DataProcess(String packet)
        {
            // Fails only for null or blank text while CRC checking is off; Processed is still
            // called so that the receiver starts looking for the next packet.
            if (!paketReceive.PaketInFromString(packet))
            {
                CmnMain.Processed();
                return;
            }
            else
            {
                byte Address = paketReceive.Address;
                // Drops "[", a two-digit address, a space, a three-letter type and a space, i.e.
                // eight characters; the next line drops the closing ']'. For example, "[01 ANS
                // T=0;21.5 H=0;40]" leaves "T=0;21.5 H=0;40".
                string buffer = packet.Remove(0, 8);
                string buffer_F = buffer.Remove(buffer.Length - 1);
                // Items are separated by spaces, so a value containing a space is split into
                // separate items; escapes such as "/20" written by PaketOutAddNameString are
                // stored as written, not decoded.
                string[] Items = buffer_F.Split(Protocol05.PaketConsts.GROUP_SEPARATOR);

                foreach (string item in Items)
                {
                    // Splitting on both '=' and ';' yields [group, status, value, ...], e.g.
                    // "T=0;21.5" gives ["T", "0", "21.5"]; the 3D types read their components from
                    // indexes 2, 3 and 4.
                    string[] paketItems = item.Split(Protocol05.PaketConsts.GROUP_START, Protocol05.PaketConsts.ITEMS_SEPARATOR);
                    // Every entry is checked, so entries that share a group name and address are
                    // all updated; an item that matches no entry is skipped.
                    foreach (DataBase data1 in data)
                    {
                        if (data1.PaketGroupName == paketItems[0] && data1.Address == Address)
                        {
                            switch (data1)
                            {
                                case DataBool b:
                                    // Convert.ToBoolean accepts "True" or "False" in any letter
                                    // case; other text such as "1" throws FormatException.
                                    b.Value = Convert.ToBoolean(paketItems[2]);
                                    b.Status = Convert.ToInt32(paketItems[1]);
                                    b.Count++;
                                    break;
                                case DataInt i:
                                    i.Value = Convert.ToInt32(paketItems[2]);
                                    i.Status = Convert.ToInt32(paketItems[1]);
                                    i.Count++;
                                    break;
                                case DataFloat f:
                                    // The invariant culture makes '.' the decimal separator
                                    // whatever the local settings are, matching what
                                    // PaketOutAddNameFloat writes.
                                    f.Value = Convert.ToSingle(paketItems[2], CultureInfo.InvariantCulture);
                                    f.Status = Convert.ToInt32(paketItems[1]);
                                    f.Count++;
                                    break;
                                case DataString s:
                                    s.Value = paketItems[2];
                                    s.Status = Convert.ToInt32(paketItems[1]);
                                    s.Count++;
                                    break;
                                case DataInt3D i3:
                                    i3.Value1 = Convert.ToInt32(paketItems[2]);
                                    i3.Value2 = Convert.ToInt32(paketItems[3]);
                                    i3.Value3 = Convert.ToInt32(paketItems[4]);
                                    i3.Status = Convert.ToInt32(paketItems[1]);
                                    i3.Count++;
                                    break;
                                case DataFloat3D f3:
                                    f3.Value1 = Convert.ToDouble(paketItems[2], CultureInfo.InvariantCulture);
                                    f3.Value2 = Convert.ToDouble(paketItems[3], CultureInfo.InvariantCulture);
                                    f3.Value3 = Convert.ToDouble(paketItems[4], CultureInfo.InvariantCulture);
                                    f3.Status = Convert.ToInt32(paketItems[1]);
                                    f3.Count++;
                                    break;
                            }
                        }
                    }
                }

                //Запись данных в текстовый файл с временной отметкой

                FileStream fileStream = new FileStream("Data.txt", FileMode.Append);
                // Disposing the writer also closes the FileStream, which appends to Data.txt in
                // the current working directory and creates the file if it is missing.
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    if (data != null)
                    {
                        DateTime dateTime = DateTime.Now;
                        // Timestamp in the current culture's default date and time format.
                        streamWriter.Write(dateTime.ToString() + " ->");
                        foreach (DataBase dataBase in data)
                        {
                            // Writes every entry, including those this packet did not touch, so
                            // each line is a full snapshot such as "<time> -> T = 21.5000 H = 40".
                            streamWriter.Write(" " + dataBase.PaketGroupName + " = " + dataBase.ValueStr);
                        }
                        // Lines end with a bare "\n", not Environment.NewLine.
                        streamWriter.Write("\n");
                    }
                }

                CmnMain.Processed();
            }
        }

        /// <summary>
        /// Each item here is "group=status;name;typecode". It creates the missing entries, updates
        /// the status of existing ones, releases the receiver and then calls PaketRequestStartStop
        /// on a new MainWindow.DataRequest.
        /// </summary>
        public void InfoProcess(String packet)
        {
            bool NameControl = false;

            // The address is taken from characters 1 and 2 only, e.g. "[01 ..." gives "01", which
            // converts to 1; a non-digit there throws FormatException.
            string adr = packet[1].ToString() + packet[2].ToString();
            byte Address = Convert.ToByte(adr);

            string buffer = packet.Remove(0, 8);
            string buffer_F = buffer.Remove(buffer.Length - 1);

            string[] Items = buffer_F.Split(Protocol05.PaketConsts.GROUP_SEPARATOR);
            foreach (string Item in Items)
            {
                // Reset for each item, so a match on one item does not stop entries from being
                // created for the following ones.
                NameControl = false;
                // Fields are [group, status, display name, type code], e.g. "T=0;Temp;3" describes
                // a DataFloat named Temp.
                string[] paket_items = Item.Split(Protocol05.PaketConsts.GROUP_START, Protocol05.PaketConsts.ITEMS_SEPARATOR);
                foreach (DataBase data1 in data)
                {
                    if (data1.PaketGroupName == paket_items[0] && data1.Address == Address)
                    {
                        // A known entry only gets its status refreshed; its name and type stay as
                        // first created.
                        data1.Status = Convert.ToInt32(paket_items[1]);
                        NameControl = true;
                    }
                }
                if (NameControl != true)
                {
                    DataBase TemporaryDatabase = null;
                    // Codes 1 to 6 select Bool, Int, Float, String, Int3D and Float3D, with 0 also
                    // giving String; any other code leaves the entry null, and the item is
                    // skipped.
                    switch (Convert.ToInt32(paket_items[3]))
                    {
                        case 1:
                            TemporaryDatabase = new DataBool() { Name = paket_items[2], Address = Address, PaketGroupName = paket_items[0], Status = Convert.ToInt32(paket_items[1]) };
                            break;
                        case 2:
                            TemporaryDatabase = new DataInt() { Name = paket_items[2], Address = Address, PaketGroupName = paket_items[0], Status = Convert.ToInt32(paket_items[1]) };
                            break;
                        case 3:
                            TemporaryDatabase = new DataFloat() { Name = paket_items[2], Address = Address, PaketGroupName = paket_items[0], Status = Convert.ToInt32(paket_items[1]) };
                            break;
                        case 0:
                        case 4:
                            TemporaryDatabase = new DataString() { Name = paket_items[2], Address = Address, PaketGroupName = paket_items[0], Status = Convert.ToInt32(paket_items[1]) };
                            break;
                        case 5:
                            TemporaryDatabase = new DataInt3D() { Name = paket_items[2], Address = Address, PaketGroupName = paket_items[0], Status = Convert.ToInt32(paket_items[1]) };
                            break;
                        case 6:
                            TemporaryDatabase = new DataFloat3D() { Name = paket_items[2], Address = Address, PaketGroupName = paket_items[0], Status = Convert.ToInt32(paket_items[1]) };
                            break;
                    }
                    if (TemporaryDatabase != null)
                    {
                        // The collection is bound to a ListView, so it is changed on the UI
                        // thread; Invoke runs the add there and waits for it to finish before the
                        // next item is read.
                        Application.Current.Dispatcher.Invoke(() => data.Add(TemporaryDatabase));
                    }
                }
            }
            CmnMain.Processed();
            // A new request object is created after every description packet, once the whole list
            // has been updated.
            var PaketSend = new MainWindow.DataRequest();
            PaketSend.PaketRequestStartStop();
        }
    }
}
