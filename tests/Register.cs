/*
 * Runs each command as a program would: StartCommunication, then a wait on the completed event.
 * One lazily made manager on ECR_PORT is shared by every test that does not build its own. Because
 * tests share that manager and one register, the assembly attribute runs them one at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Veltano.PluManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Veltano.PluManager.Tests
{
    /// <summary>
    /// Runs commands the way a caller does: StartCommunication, then wait for
    /// CommunicationManagerCompleted. The stand-in register sits on ECR_PORT
    /// (stubs/with-register.sh).
    /// </summary>
    public static class Register
    {
        public static readonly string Port = Environment.GetEnvironmentVariable("ECR_PORT") ?? "/dev/ttyS77";

        static CommunicationManager m_manager;

        /// <summary>
        /// One manager for the whole run, as a program keeps one for its port.
        /// </summary>
        public static CommunicationManager Manager
        {
            get
            {
                if (m_manager == null)
                    m_manager = new CommunicationManager(Port);
                return m_manager;
            }
        }

        public static CommunicationManager.CommunicationManagerCompletedEventArgs Run(COMMUNICATION_COMMAND cmd)
        {
            return Run(Manager, cmd, null, null);
        }

        public static CommunicationManager.CommunicationManagerCompletedEventArgs Run(CommunicationManager manager, COMMUNICATION_COMMAND cmd,
            List<CommunicationManager.CommunicationManagerEventArgs> changes, Action<CommunicationManager> started)
        {
            CommunicationManager.CommunicationManagerCompletedEventArgs result = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            // The handler keeps the event's arguments and releases the wait; it is removed again
            // in finally, so handlers never pile up on the shared manager across tests, even when
            // the wait assertion fails.
            EventHandler<CommunicationManager.CommunicationManagerCompletedEventArgs> completed = (s, e) => { result = e; done.Set(); };
            EventHandler<CommunicationManager.CommunicationManagerEventArgs> changed = (s, e) =>
            {
                // Changes are added under a lock on the list, so a caller can lock the same list
                // to read it while events still arrive.
                if (changes != null)
                    lock (changes)
                        changes.Add(e);
            };
            manager.CommunicationManagerCompleted += completed;
            manager.CommunicationManagerChanged += changed;
            try
            {
                manager.StartCommunication(cmd);
                // started runs after StartCommunication returns, while the command may still be in
                // progress, which is how a test can cancel mid-command.
                if (started != null)
                    started(manager);
                Assert.True(done.Wait(TimeSpan.FromMinutes(2)), cmd + " did not complete");
            }
            finally
            {
                manager.CommunicationManagerCompleted -= completed;
                manager.CommunicationManagerChanged -= changed;
            }
            // A completion reported for any other command fails the test here.
            Assert.Equal(cmd, result.CompletedCommand);
            return result;
        }

        /// <summary>
        /// Runs a command that must succeed.
        /// </summary>
        public static void Ok(COMMUNICATION_COMMAND cmd)
        {
            CommunicationManager.CommunicationManagerCompletedEventArgs result = Run(cmd);
            // The failure message carries the exception, so a failing command shows why it failed.
            Assert.True(result.Message == COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL, cmd + " failed: " + result.Exception);
        }
    }
}
