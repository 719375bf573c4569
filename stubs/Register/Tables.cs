// Stand-in for the electronic cash register: tax, department and recycle tables, foreign
// currencies and the PLU table, kept as the library sends them.
using System;
using System.Collections.Generic;
using System.Text;

namespace EcrStandIn
{
    partial class Register
    {
        const int TAX_ENTRIES = 7, TAX_SIZE = 4;
        const int DEP_ENTRIES = 20, DEP_SIZE = 21;
        const int RECYCLE_ENTRIES = 100, RECYCLE_SIZE = 25;
        const int CURRENCIES = 4, CURRENCY_NAME = 4, CURRENCY_SIZE = 22;
        const int PLU_SLOTS = 300, PLU_RECORD = 73, PLU_PAGE = 8;

        byte[] m_taxes = new byte[TAX_ENTRIES * TAX_SIZE];
        byte[] m_departments = new byte[DEP_ENTRIES * DEP_SIZE];
        byte[] m_recycles = new byte[RECYCLE_ENTRIES * RECYCLE_SIZE];
        byte[][] m_currencies = new byte[CURRENCIES][];
        Plu[] m_plus = new Plu[PLU_SLOTS];

        class Plu
        {
            public bool Programmed, Sold;
            public string Name = "";
            public int Department, Group, Tax;
            public long Price, Barcode, Stock, StockDiff, Recycle;
        }

        void InitTables()
        {
            int[] rates = { 1800, 800, 100, 0 };
            for (int i = 0; i < rates.Length; i++)
            {
                m_taxes[i * TAX_SIZE] = 1;
                Array.Copy(Le(rates[i], 2), 0, m_taxes, i * TAX_SIZE + 2, 2);
            }
            string[] departments = { "Food", "Drinks", "Household" };
            for (int i = 0; i < departments.Length; i++)
                Text.GetBytes(departments[i]).CopyTo(m_departments, i * DEP_SIZE);
            Text.GetBytes("Bottle").CopyTo(m_recycles, 0);
            Array.Copy(Le(25, 4), 0, m_recycles, 21, 4);
            for (int i = 0; i < CURRENCIES; i++)
                m_currencies[i] = new byte[CURRENCY_SIZE];

            for (int i = 0; i < PLU_SLOTS; i++)
                m_plus[i] = new Plu();
            ProgramPlu(0, "Bread", 250, 5900000000004, 1, 1);
            ProgramPlu(1, "Milk 3.2%", 129, 5900000000011, 1, 2);
            ProgramPlu(5, "Water", 99, 5900000000028, 2, 1);
            // ECR_SOLD lists the PLU numbers, from 0, that hold sales: unset means 5, empty means none.
            foreach (string number in (Environment.GetEnvironmentVariable("ECR_SOLD") ?? "5").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                m_plus[int.Parse(number)].Sold = true;
            ProgramPlu(120, "Coffee", 1200, 5900000000035, 2, 1);
        }

        void ProgramPlu(int number, string name, long price, long barcode, int department, int tax)
        {
            Plu plu = m_plus[number];
            plu.Programmed = true;
            plu.Name = name;
            plu.Price = price;
            plu.Barcode = barcode;
            plu.Department = department;
            plu.Tax = tax;
            plu.Stock = 100;
        }

        byte ExecuteTables(byte cmd, byte[] data, ref byte[] reply)
        {
            switch (cmd)
            {
                case 29:
                    reply = new byte[] { TAX_ENTRIES, TAX_SIZE };
                    return OK;
                case 30:
                    return Upload(m_taxes, data);
                case 31:
                    reply = m_taxes;
                    return OK;
                case 215:
                    reply = new byte[] { DEP_ENTRIES, DEP_SIZE };
                    return OK;
                case 214:
                    return Upload(m_departments, data);
                case 213:
                    reply = m_departments;
                    return OK;
                case 48:
                    reply = new byte[] { RECYCLE_ENTRIES, RECYCLE_SIZE };
                    return OK;
                case 49:
                    return Upload(m_recycles, data);
                case 50:
                    reply = m_recycles;
                    return OK;
                case 22:
                    reply = new byte[] { CURRENCIES, CURRENCY_NAME };
                    return OK;
                case 23:
                    if (data[0] >= CURRENCIES || data.Length != CURRENCY_SIZE + 1)
                        return INVALID_ARGUMENT;
                    Array.Copy(data, 1, m_currencies[data[0]], 0, CURRENCY_SIZE);
                    return OK;
                case 24:
                    if (data[0] >= CURRENCIES)
                        return INVALID_ARGUMENT;
                    reply = m_currencies[data[0]];
                    return OK;
                default:
                    return ExecutePlu(cmd, data, ref reply);
            }
        }

        static byte Upload(byte[] table, byte[] data)
        {
            if (data.Length != table.Length)
                return INVALID_NUMBER_OF_BYTES;
            Array.Copy(data, table, table.Length);
            return OK;
        }

        byte ExecutePlu(byte cmd, byte[] data, ref byte[] reply)
        {
            List<byte> result = new List<byte>();
            int first, last;
            switch (cmd)
            {
                case 37:
                    int min = -1, max = 0, count = 0, sold_min = -1, sold_max = 0, sold_count = 0;
                    for (int i = 0; i < PLU_SLOTS; i++)
                    {
                        if (m_plus[i].Programmed)
                        {
                            min = min < 0 ? i : min;
                            max = i;
                            count++;
                        }
                        if (m_plus[i].Sold)
                        {
                            sold_min = sold_min < 0 ? i : sold_min;
                            sold_max = i;
                            sold_count++;
                        }
                    }
                    foreach (long value in new long[] { Math.Max(min, 0), max, count, Math.Max(sold_min, 0), sold_max, sold_count, PLU_SLOTS })
                        result.AddRange(Bcd(value, 4));
                    break;
                case 34:
                case 35:
                case 41:
                    if (!Range(data, out first, out last))
                        return INVALID_ARGUMENT;
                    for (int i = first; i <= last; i++)
                    {
                        Plu plu = m_plus[i];
                        if (!plu.Programmed)
                            continue;
                        if (cmd == 34)
                            result.AddRange(Text.GetBytes(string.Format("{0};{1};{2};{3};{4};{5};{6};{7};0;{8};{9}\n",
                                i, plu.Name, 0x08 | plu.Department, plu.Price, plu.Barcode, plu.Stock, plu.StockDiff, plu.Group, plu.Tax, plu.Recycle)));
                        else if (cmd == 35)
                            result.AddRange(Record(i));
                        else
                        {
                            result.AddRange(Bcd(i, 4));
                            result.AddRange(Bcd(plu.Barcode, 8));
                            result.Add((byte)(plu.Sold ? 1 : 0));
                        }
                    }
                    break;
                case 2:
                    int page = data[0] << 8 | data[1];
                    if (page * PLU_PAGE >= PLU_SLOTS)
                        return INVALID_ARGUMENT;
                    for (int i = page * PLU_PAGE; i < Math.Min((page + 1) * PLU_PAGE, PLU_SLOTS); i++)
                        result.AddRange(Record(i));
                    break;
                case 36:
                case 40:
                    if (data.Length % PLU_RECORD != 0)
                        return INVALID_NUMBER_OF_BYTES;
                    int written = 0;
                    for (int r = 0; r < data.Length; r += PLU_RECORD)
                    {
                        int number = (int)FromBcd(data, r, 4) - 1;
                        if (data[r + 0x2D] == 0 || number < 0)
                            continue;
                        if (number >= PLU_SLOTS)
                            return INVALID_ARGUMENT;
                        Plu plu = m_plus[number];
                        if (cmd == 40 && !plu.Programmed)
                            continue;
                        plu.Price = FromBcd(data, r + 0x2E, 4);
                        plu.Stock = FromBcd(data, r + 0x3A, 4);
                        plu.StockDiff = FromBcd(data, r + 0x3E, 4);
                        if (cmd == 36)
                        {
                            plu.Programmed = true;
                            plu.Name = Text.GetString(data, r + 4, 41).TrimEnd('\0');
                            plu.Barcode = FromBcd(data, r + 0x32, 8);
                            plu.Group = (int)FromBcd(data, r + 0x42, 2);
                            plu.Tax = data[r + 0x44];
                            plu.Recycle = FromBcd(data, r + 0x45, 4);
                        }
                        written++;
                    }
                    result.AddRange(Le(written, 2));
                    break;
                case 42:
                    foreach (Plu plu in m_plus)
                        if (plu.Sold)
                            return PLU_SALES_NOT_EMPTY;
                    for (int i = 0; i < PLU_SLOTS; i++)
                        m_plus[i] = new Plu();
                    return OK;
                default:
                    return UNKNOWN_COMMAND;
            }
            reply = result.ToArray();
            return OK;
        }

        /// <summary>
        /// A 73-byte PLU record as the register sends it: Index is the number + 1, byte 0x2D is Misc.
        /// </summary>
        byte[] Record(int number)
        {
            Plu plu = m_plus[number];
            byte[] record = new byte[PLU_RECORD];
            if (!plu.Programmed)
                return record;
            Bcd(number + 1, 4).CopyTo(record, 0);
            Text.GetBytes(plu.Name).CopyTo(record, 4);
            record[0x2D] = (byte)(0x08 | plu.Department);
            Bcd(plu.Price, 4).CopyTo(record, 0x2E);
            Bcd(plu.Barcode, 8).CopyTo(record, 0x32);
            Bcd(plu.Stock, 4).CopyTo(record, 0x3A);
            Bcd(plu.StockDiff, 4).CopyTo(record, 0x3E);
            Bcd(plu.Group, 2).CopyTo(record, 0x42);
            record[0x44] = (byte)plu.Tax;
            Bcd(plu.Recycle, 4).CopyTo(record, 0x45);
            return record;
        }

        /// <summary>
        /// First and last PLU number, ASCII decimal at 0 and at 6, each ended by a zero byte.
        /// </summary>
        static bool Range(byte[] data, out int first, out int last)
        {
            bool ok = int.TryParse(Encoding.ASCII.GetString(data, 0, 6).TrimEnd('\0'), out first);
            ok &= int.TryParse(Encoding.ASCII.GetString(data, 6, 6).TrimEnd('\0'), out last);
            return ok && first >= 0 && first <= last && last < PLU_SLOTS;
        }
    }
}
