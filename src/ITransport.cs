namespace WanderNet
{
    // ---------------------------------------------------------------------
    // Transport abstraction: same byte protocol over Steam P2P or the iroh peer (wbnet.dll).
    // ---------------------------------------------------------------------
    public interface ITransport
    {
        string Name { get; }
        /// <summary>
        /// Returns 1 on success and -1 on a fatal error.
        /// </summary>
        int Send(int peer, bool reliable, byte[] data, int len); // 1 ok, -1 fatal
        /// <summary>
        /// Returns false when nothing is waiting; kind, peer and data describe one received event.
        /// </summary>
        bool Poll(out int kind, out int peer, out byte[] data);
        string Ticket();
        /// One round-trip to `peer`, milliseconds (negative while unknown) and the
        /// path in use: 0 unknown, 1 direct, 2 relayed.
        int Rtt(int peer, out int pathKind);
        /// Drop the carrier-level session to one peer.
        void Kick(int peer);
        void Shutdown();
    }
}
