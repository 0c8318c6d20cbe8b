namespace BetterVoice.Diagnostics
{
    /// <summary>
    /// One P2P voice connection as the manager sees it. Ping and quality stay -1 when Steam's quick
    /// status could not be read.
    /// </summary>
    internal struct P2PPeerDiagnostics
    {
        public ulong SteamId;
        public uint ConnId;
        public int PingMs;
        public float QualityLocal;
        public float QualityRemote;
        public float OutPacketsPerSec;
        public float InPacketsPerSec;
        public int PendingUnreliableBytes;
        public bool IsBound;
        public long SentPackets;
        public long SendErrors;
        public long ReceivedPackets;
    }
}
