using System;

namespace FENNEDOR
{
    /// <summary>
    /// Turns what a service raises through onData into whole messages.
    /// </summary>
    internal interface IMMXMessageReceiver
    {
        bool mDiscardExtraData { get; set; }

        event EventHandler<byte[]> OnMessage;

        event EventHandler OnCancel;

        event EventHandler<string> OnError;

        void initialize(IMMXService service);
    }
}
