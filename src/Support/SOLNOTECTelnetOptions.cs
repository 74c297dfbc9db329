/*
 * Parses received telnet bytes with a five-state machine whose state persists in the instance
 * between Filter calls, so a command split across two TCP segments is still recognised. Filter
 * returns the data bytes and passes out the answers built by reply; Escape prepares outgoing
 * bytes. SOLNOTECTelnet calls Reset before each new session.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.Support
{
    // Telnet option negotiation: strips commands from the received stream and builds the answers.
    // Accepts ECHO and SUPPRESS-GO-AHEAD from the peer, offers only SUPPRESS-GO-AHEAD, refuses everything when refuseAll is set.
    public class SOLNOTECTelnetOptions
    {
        public const byte IAC = 255;
        public const byte DONT = 254;
        public const byte DO = 253;
        public const byte WONT = 252;
        public const byte WILL = 251;
        public const byte SB = 250;
        public const byte SE = 240;
        public const byte ECHO = 1;
        public const byte SGA = 3;

        public Action<string> onConsole;

        private bool mRefuseAll;
        private int state;          // 0 data, 1 after IAC, 2 after a negotiation verb, 3 in subnegotiation, 4 IAC inside subnegotiation
        /// <summary>
        /// Holds the WILL, WONT, DO or DONT byte while the option byte is awaited, possibly in the
        /// next segment.
        /// </summary>
        private byte pendingVerb;

        public bool refuseAll { get => mRefuseAll; set => mRefuseAll = value; }

        public void Reset()
        {
            onConsole?.Invoke(aq.qh(-1014774570));
            state = 0;
        }

        /// <summary> Returns the data bytes with telnet commands removed; replies receives the answers to send back. The parse state carries over between calls. </summary>
        public byte[] Filter(byte[] data, out byte[] replies)
        {
            onConsole?.Invoke(String.Format(aq.qh(-1014774729), data?.Length));
            replies = new byte[0];
            // Null or empty input gives a new empty array and no replies.
            if (data == null || data.Length == 0) return new byte[0];
            // Fast path: returns the caller's own array when it holds no IAC and no command is in
            // progress.
            if (state == 0 && Array.IndexOf(data, IAC) < 0) return data;

            List<byte> clean = new List<byte>(data.Length);
            List<byte> answers = new List<byte>();
            foreach (byte b in data)
            {
                switch (state)
                {
                    case 0:
                        if (b == IAC) state = 1;
                        else clean.Add(b);
                        break;
                    case 1:
                        // 251 to 254 covers WILL, WONT, DO and DONT; any other command byte after
                        // IAC, such as NOP (241), is dropped without an answer.
                        if (b == IAC) { clean.Add(b); state = 0; } // escaped 255
                        else if (b >= WILL && b <= DONT) { pendingVerb = b; state = 2; }
                        else if (b == SB) state = 3;
                        else state = 0;
                        break;
                    case 2:
                        // Example: 255 251 1 (IAC WILL ECHO) adds 255 253 1 (IAC DO ECHO); WONT
                        // and DONT add nothing.
                        answers.AddRange(reply(pendingVerb, b));
                        state = 0;
                        break;
                    case 3:
                        // Subnegotiation contents are discarded until IAC SE; IAC followed by any
                        // other byte returns to state 3.
                        if (b == IAC) state = 4;
                        break;
                    case 4:
                        state = b == SE ? 0 : 3;
                        break;
                }
            }

            replies = answers.ToArray();
            // Every reply is three bytes, so dividing by 3 counts answers.
            if (replies.Length != 0) onConsole?.Invoke(String.Format(aq.qh(-1014774677), replies.Length / 3));
            return clean.ToArray();
        }

        /// <summary> Doubles every IAC byte for sending. </summary>
        public static byte[] Escape(byte[] data)
        {
            // Returns the same instance when there is nothing to escape; {65, 255} becomes {65,
            // 255, 255}.
            if (data == null || Array.IndexOf(data, IAC) < 0) return data;
            List<byte> escaped = new List<byte>(data.Length + 4);
            foreach (byte b in data)
            {
                escaped.Add(b);
                if (b == IAC) escaped.Add(IAC);
            }
            return escaped.ToArray();
        }

        private byte[] reply(byte verb, byte option)
        {
            switch (verb)
            {
                case WILL:
                    // With refuseAll set, both WILL and DO get refusals for every option.
                    return new byte[] { IAC, !refuseAll && (option == ECHO || option == SGA) ? DO : DONT, option };
                case DO:
                    return new byte[] { IAC, !refuseAll && option == SGA ? WILL : WONT, option };
                default:
                    return new byte[0];
            }
        }
    }
}
