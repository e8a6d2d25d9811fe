using System.Net;
using SelfDiscoveringSpaces;

namespace YoshiLib
{
    /// <summary>
    /// class that contains information about a swap message 
    /// going between two peers
    /// </summary>
    public class SwapMessage
    {
        /// <summary>
        /// The mac address of the sender
        /// </summary>
        private string sendingPeer;

        /// <summary>
        /// The mac address of the responder
        /// </summary>
        private string respondingPeer;

        /// <summary>
        /// The fruit the sender wants
        /// </summary>
        private string wanted;

        /// <summary>
        /// The fruit that the sender is giving
        /// </summary>
        private string give;

        /// <summary>
        /// The ipaddress of the sender
        /// </summary>
        private IPAddress ipaddrSending;

        /// <summary>
        /// The peer of the person that sent the message
        /// </summary>
        private Peer senderPeer;

        /// <summary>
        /// The peer of the person that has recieved the message
        /// </summary>
        private Peer revieveingPeer;

        /// <summary>
        /// Yes or No if the other user says yes
        /// or No by material response
        /// </summary>
        private string accept = "null";
        /// <summary>
        /// constructs a Swap Messsage
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="reciever"></param>
        /// <param name="wanted"></param>
        /// <param name="give"></param>
        /// <param name="accept"></param>
        public SwapMessage(Peer sender, Peer reciever, string wanted, string give,string accept)
        {
            // This constructor fills only the Peer objects; Sender, Reciever and SenderIP stay
            // null.
            this.senderPeer = sender;
            this.revieveingPeer = reciever;
            // SwapString passes the requester's want list here and its give list as give, which
            // reverses the order those lists have on the wire.
            this.wanted = wanted;
            this.give = give;
            // SwapString passes the dialog result text here, "Yes" or "No".
            this.accept = accept;
        }

        /// <summary>
        /// The sender of the message
        /// </summary>
        public Peer SenderPeer {
            get { return senderPeer; }
        }

        /// <summary>
        /// The reciever of the message
        /// </summary>
        public Peer RecieveingPeer {
            get { return revieveingPeer; }
        }


        /// <summary>
        /// constructs a Swap Messsage
        /// </summary>
        /// <param name="sendingPeer"></param>
        /// <param name="respondingPeer"></param>
        /// <param name="wanted"></param>
        /// <param name="give"></param>
        /// <param name="ipaddrSending"></param>
        public SwapMessage(string sendingPeer, string respondingPeer, string wanted, string give, IPAddress ipaddrSending) { 
            // Accept keeps its default here, the four-letter string "null" rather than a null
            // reference. SenderPeer and RecieveingPeer stay null.
            this.sendingPeer = sendingPeer;
            this.respondingPeer = respondingPeer;
            this.wanted = wanted;
            this.give = give;
            this.ipaddrSending= ipaddrSending;
        }

        /// <summary>
        /// constructor setting all fields
        /// </summary>
        /// <param name="sendingPeer"></param>
        /// <param name="respondingPeer"></param>
        /// <param name="wanted"></param>
        /// <param name="give"></param>
        /// <param name="accept"></param>
        public SwapMessage(string sendingPeer, string respondingPeer, string wanted, string give, string accept) { 
            // This matches the constructor above but without an IP address, so SenderIP stays
            // null.
            this.sendingPeer = sendingPeer;
            this.respondingPeer = respondingPeer;
            this.wanted = wanted;
            this.give = give;
            this.accept = accept;
        }

        /// <summary>
        /// ip address of sender
        /// </summary>
        public IPAddress SenderIP { get { return ipaddrSending; } }
        /// <summary>
        /// mac address of person who initiated request
        /// </summary>
        public string Sender { get { return sendingPeer; } }
        /// <summary>
        /// mac address of person who recieved request
        /// </summary>
        public string Reciever { get { return respondingPeer; } }
        /// <summary>
        /// fruit or yoshi type of fruit the sender wants to recieve
        /// </summary>
        public string Wanted { get { return wanted; } }
        /// <summary>
        /// yoshi or fruit type of what the asker is giving
        /// </summary>
        public string Give { get { return give; } }
        /// <summary>
        /// Yes or No for whether the responder has said yes or
        /// no by physically responding. Only used for the SwapResponse
        /// from the responding Peer.
        /// </summary>
        public string Accept { get { return accept; } set { accept = value; } }


    }
}
