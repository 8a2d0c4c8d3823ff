// Stand-in for the maker's TCP_Messages library: the server-to-client message of a device's status,
// sent to the clients as the text line "StatusDevice;<id>;<True|False>".
using System.Collections.Generic;
using System.Text;

namespace TCP_Messages.ServerToClientMessages
{
    public class StatusDevice_SC
    {
        string _idDevice;
        bool _connected;

        public StatusDevice_SC(string idDevice, bool connected)
        {
            _idDevice = idDevice;
            _connected = connected;
        }

        public List<byte> GetByteListFromObject()
        {
            return new List<byte>(Encoding.UTF8.GetBytes(string.Format("StatusDevice;{0};{1}", _idDevice, _connected)));
        }
    }
}
