// Stand-in for the electronic cash register: the pairing and echo messages of RMP3_Messages.
using System;
using System.Collections.Generic;

namespace EcrStandIn
{
    partial class Register
    {
        byte[] Pairing(byte msg_type, byte[] body, int pos, int len)
        {
            return Frame(CMD_STATUS, new byte[] { UNKNOWN_COMMAND });
        }
    }
}
