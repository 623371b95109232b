using System;
using TelsaLio.container.MMX;

namespace FENNEDOR.protocol
{
    /// <summary>
    /// Writes whole messages to a service, reporting progress from 0 to 1.
    /// </summary>
    internal interface IMMXMessageSender
    {
        void initialize(IMMXService service);

        void send(MMXMessage message, Action<float> ProgressUpdate = null);

        void cancel();
    }
}
