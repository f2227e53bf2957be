/*
 * Base for PC-POS activities, holding the Modem, the current protocol State, the cancel flag and
 * the message list that subclasses share. Cancel aborts an exchange by sending an EOT frame within
 * its own connect and disconnect cycle.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using Belrotor.PcPos.Core.Common;
using Belrotor.PcPos.Core.MessageEngine;
using Belrotor.PcPos.Core.Properties;
using ResourceManager = System.Resources.ResourceManager;

namespace Belrotor.PcPos.Core
{
    internal abstract class PcPosActivity
    {
        internal bool IsCanceled { get; set; }

        internal List<PcPosBaseMessage> Messages { get; set; }

        internal IModem Modem { get; set; }

        internal PacketType State { get; set; }

        internal bool SerializeExtraData { get; set; }

        /// <summary>
        /// Loaded once for the culture current at type initialisation, creating the set if needed
        /// and falling back to parent cultures.
        /// </summary>
        internal static readonly ResourceSet ResourceSet =
            Resources.ResourceManager.GetResourceSet(
                System.Globalization.CultureInfo.CurrentCulture, true, true);

        protected PcPosActivity()
        {
            Messages = new List<PcPosBaseMessage>();
        }

        internal virtual void Cancel()
        {
            try
            {
                try
                {
                    Modem.Connect();
                }
                catch (Exception ex)
                {
                    Common.Utility.LogPcPos(ex);
                }
                // IsCanceled and State change only after the EOT is sent, so a failed send leaves
                // them untouched; a Connect failure is only logged.
                var message = PcPosBaseMessage.BuildEOT(Modem, FrameVersion.Belrotor);
                message.Send();
                IsCanceled = true;
                State = PacketType.EOT;
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                Common.Utility.LogPcPos(ex);
            }
            catch (System.IO.IOException ex)
            {
                Common.Utility.LogPcPos(ex);
            }
            catch (Exception ex)
            {
                Common.Utility.LogPcPos(ex);

            }
            finally
            {
                // Disconnect always runs and its failure is only logged, so Cancel itself does not
                // pass exceptions to the caller.
                try
                {
                    Modem.Disconnect();
                }
                catch (Exception ex)
                {
                    Common.Utility.LogPcPos(ex);
                }
            }
        }

        internal abstract void CheckConfigPolicy();
    }
}
