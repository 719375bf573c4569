/*
 * Runs three commands on one CommunicationManager, one after another, and prints what they read
 * from the register. The port name comes from the first argument. After each command, Main blocks
 * until the completion event has fired and stops with exit code 1 at the first result that is not
 * successful. Once all three commands succeed, it prints the register identity, the header and
 * footer lines, and the tax, department, recycle and PLU entries that are marked in use, then
 * returns 0.
 */
using System;
using System.Threading;
using Veltano.PluManager;

namespace Example
{
    /// <summary>
    /// Reads a register's firmware, configuration and lists: Example.exe PORT
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            CommunicationManager manager = new CommunicationManager(args.Length > 0 ? args[0] : null);
            AutoResetEvent done = new AutoResetEvent(false);
            CommunicationManager.CommunicationManagerCompletedEventArgs result = null;
            // The handler stores the completion result and releases the wait. It is attached
            // before any command starts so that no completion can be missed.
            manager.CommunicationManagerCompleted += (sender, e) => { result = e; done.Set(); };

            foreach (COMMUNICATION_COMMAND cmd in new[] { COMMUNICATION_COMMAND.GET_FIRMWARE_INFO,
                COMMUNICATION_COMMAND.GET_ALL_CONFIG, COMMUNICATION_COMMAND.GET_ALL_PLU_DEP_TAX_ITEMS })
            {
                manager.StartCommunication(cmd);
                // An AutoResetEvent rearms itself when WaitOne returns, so each pass of the loop
                // waits for the completion of its own command.
                done.WaitOne();
                // The first result other than COMMUNCATION_SUCCESSFUL ends the program with exit
                // code 1, and the remaining commands are not started.
                if (result.Message != COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL)
                {
                    Console.WriteLine("{0} failed: {1}", cmd, result.Exception.Message);
                    return 1;
                }
            }

            // These values are printed only after all three commands have succeeded.
            Console.WriteLine("Register: {0} {1}, serial {2}", manager.CashRegisterName, manager.CashRegisterVersion, manager.CashRegisterSerialNumber);
            foreach (string line in manager.Config.HeaderLinesArray)
                Console.WriteLine("Header: {0}", line);
            foreach (string line in manager.Config.FooterLinesArray)
                Console.WriteLine("Footer: {0}", line);
            foreach (TaxItem tax in manager.TaxItemsList)
                if (tax.InUse)
                    Console.WriteLine("Tax {0}: {1}%", tax.Index, tax.Rate);
            foreach (DepartmentItem department in manager.DepartmentItemsList)
                if (department.InUse)
                    Console.WriteLine("Department {0}: {1}", department.Index, department.Name);
            // Recycle entries with index 0 are never printed, even when they are marked in use.
            foreach (RecycleItem recycle in manager.RecycleItemsList)
                if (recycle.Index > 0 && recycle.InUse)
                    Console.WriteLine("Recycle {0}: {1} {2}", recycle.Index, recycle.Name, recycle.UnitPrice);
            foreach (PluItem plu in manager.PluItemsList)
                if (plu.IsUsed)
                    Console.WriteLine("PLU {0}: {1} {2} barcode {3}", plu.Index, plu.Name, plu.UnitPrice, plu.Barcode);
            return 0;
        }
    }
}
