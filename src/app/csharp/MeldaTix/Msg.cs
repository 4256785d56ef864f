namespace Normezo.Viewer.Host {
    // Message-type bytes of the wire protocol (Wire.Encode's type byte).
    internal static class Msg {
        // Agent <-> server
        public const byte AgentHello = 1;
        public const byte Welcome = 2;
        public const byte Error = 3;
        public const byte Ping = 4;
        public const byte Pong = 5;
        public const byte Incoming = 16;     // server -> agent: {token, from}
        public const byte RelayStatus = 17;  // agent -> server -> viewer: {token, status}
        public const byte ConnectTo = 18;    // viewer -> server: {id, from}
        public const byte RelayJoin = 19;    // session helper -> server: {token}

        // Remote session (after the relay join)
        public const byte SessionHello = 32; // host -> viewer, in the clear: {version, publicKey, salt, iterations}
        public const byte ViewerKey = 33;    // viewer -> host, in the clear: {publicKey}
        public const byte AuthFailed = 34;   // host -> viewer, in the clear: {message}
        public const byte ScreenInfo = 35;
        public const byte SessionStatus = 36; // {code, message}
        public const byte Frame = 37;
        public const byte Ack = 38;          // U32 frame id
        public const byte Keyframe = 39;
        public const byte SelectMonitor = 40; // {index}
        public const byte Quality = 41;      // {quality, fps}
        public const byte Mouse = 42;        // U8 kind, U8 button, U16 x, U16 y, I16 wheel
        public const byte Key = 43;          // U16 virtual key, U8 flags (1 released, 2 extended)
        public const byte CtrlAltDel = 44;
        public const byte Close = 45;
        public const byte Sealed = 96;
    }
}
