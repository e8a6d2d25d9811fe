using System;
using SelfDiscoveringSpaces;
using AsynchronousSockets;
using System.Windows.Forms;
using System.Net;



namespace YoshiLib
{
    /// <summary>
    /// Swapping class using strings
    /// </summary>
    public class SwapString : IAsyncHandler
    {
        #region Events (built as needed)
        /// <summary>
        /// Called when a steering message has been recieved
        /// </summary>
        public event SwapHandler SwapHandler;
        public event DidNotRespondHandler DidNotRespondHandler;

        
        #endregion

        #region Member variables
        /// <summary>
        /// The socket listener (usually for the host)
        /// </summary>
        private AsyncListener asyncListener;

        

        /// <summary>
        /// The same port is both listened on and connected to, so every peer must use it.
        /// </summary>
        int ASYNC_PORT = 7819;

        /// <summary>
        /// This splits the top-level fields. Peer strings use ';' inside them, text records use
        /// '\n' and ':', and food lists use ';', so no field may contain this character.
        /// </summary>
        char itemDelim=',';
        
        /// <summary>
        /// This value is in milliseconds. It is both the client's wait for a reply and the answer
        /// deadline in RequestHandler.
        /// </summary>
        int ResponseTimeOut = 10000;

        /// <summary>
        /// if a swap request has been sent out to a peer
        /// this is that peer otherwise it's null
        /// </summary>
        private Peer PersonWhoSwapWasRequested = null;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructs an instance of Swaper
        /// helps swap fruit and yoshis through asynchronous sockets and self discovering spaces sockets
        /// </summary>
        public SwapString()
        {
            // Setup a listener so we can listen for connections
            asyncListener = new AsyncListener(this, ASYNC_PORT);
            // Listening starts on construction and lasts until Close.
            asyncListener.StartListening();

        }
        #endregion

        /// <summary>
        /// closes the socket listener
        /// </summary>
        public void Close() { 
            asyncListener.Close();
        }


        /// <summary>
        /// only used for testing the swap request delim
        /// </summary>
        char ItemDelim {
            get { return itemDelim; }
            set { itemDelim = value; }
        }

        /// <summary>
        /// converts a peer string to a peer object
        /// </summary>
        /// <param name="peerStr"></param>
        /// <returns></returns>
        private Peer PeerFromString(string peerStr)
        {
            // The layout, as written by PeerToString, is ID;IP;port;service;text record. Extra ';'
            // fields are ignored, and fewer than five throws.
            string[] vars = peerStr.Split(';');
            if (vars.Length < 5)
            {
                throw new FormatException("Malformed peer string");
            }
            TextRecord textRec = new TextRecord();
            if (vars[4] != "") { 
                // The last character of the text record part is dropped before splitting on
                // newlines. Entries without ':' are skipped, and a value containing ':' keeps only
                // the part before its second colon.
                string textRecStr = vars[4].Substring(0, vars[4].Length - 1);
                string[] textRecStrArr = textRecStr.Split('\n');
                string key;
                string val;

                foreach (string rec in textRecStrArr) { 
                    string[] recArr = rec.Split(':');
                    if (recArr.Length < 2)
                    {
                        continue;
                    }
                    key = recArr[0];
                    val = recArr[1];
                    textRec.Entries[key] = val;
                }
            }
            // The Peer constructor takes ID, service, port, text record, IP, which differs from
            // the string's order. A bad port or IP throws FormatException, which callers catch.
            return new Peer(vars[0], vars[3], (int.Parse(vars[2])), textRec, IPAddress.Parse(vars[1]));
        }

        /// <summary>
        /// converts a peer object to a parsable string
        /// </summary>
        /// <param name="peer"></param>
        /// <returns></returns>
        private string PeerToString(Peer peer) {
            return peer.ID + ";" + peer.IPAddress.ToString() + ";" + peer.Port + ";" + peer.Service + ";" + peer.TextRecord.ToString();
        }

        
        /// <summary>
        /// sends a Swap request to a the specified peer
        /// </summary>
        /// <param name="sender">the peer sending the request</param>
        /// <param name="reciever">the peer that is reciving the request</param>
        /// <param name="give">The fruit or yoshi that the flash object wants to give</param>
        /// <param name="want">The fruit that the flash object wants to recieve for the give</param>
        public void SwapRequest(Peer sender, Peer reciever, string give,string want)
        {

            PersonWhoSwapWasRequested = reciever;
            try
            {
                // create an asynchronous client to echange our text messages
                AsyncClient asyncClient = new AsyncClient(reciever.IPAddress, ASYNC_PORT);
                asyncClient.ResponseTime = ResponseTimeOut;
                asyncClient.ResponseEvent += new ResponseEventhandler(client_ResponseEvent);
                // The wire format is "Swap:" followed by give, want, sender peer and receiver
                // peer, e.g. "Swap:A;B,C,<peer>,<peer>".
                asyncClient.SendMessage("Swap:" + give +itemDelim+ want +itemDelim+ PeerToString(sender) +itemDelim + PeerToString(reciever) );
            }
            catch (Exception)
            {
            }
            PersonWhoSwapWasRequested = null; //fail variable once we've recieved something
        }



        /// <summary>
        /// Handles recieving a request for a swap
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public string RequestHandler(string request)
        {
            if (request.StartsWith("Swap:"))
            {
                //remove header
                string sendString = request.Replace("Swap:", "");
                //splits each of the fields
                string[] rVars = sendString.Split(itemDelim);
                if (rVars.Length < 4)
                {
                    return "Invalid Message Recieved" + request;
                }
                
                //used to check the time that the request was made
                DateTime start =  System.DateTime.Now;
                Peer person_asking;
                Peer person_responding;
                try
                {
                    person_asking = PeerFromString(rVars[2]);
                    person_responding = PeerFromString(rVars[3]);
                }
                catch (Exception)
                {
                    return "Invalid Message Recieved" + request;
                }

                // rVars[1] is what the requester wants and rVars[0] is what it gives. The dialog
                // lists the wanted items first.
                string[] wantedFood = rVars[1].Split(";".ToCharArray());
                string[] Food = rVars[0].Split(";".ToCharArray());
                string allFoodStr = "";

                allFoodStr = person_asking.TextRecord.Entries["user"] + " wants to swap:\n ";
                for (int i = 0; i < wantedFood.Length; i++) {
                    if (i == 0) {
                        allFoodStr += wantedFood[i];
                    }else {
                        allFoodStr += "," + wantedFood[i];
                    }
                }
                allFoodStr += "\nfor:\n ";
                for (int i = 0; i < Food.Length; i++) {
                    if (i == 0) {
                        allFoodStr += Food[i];
                    }else {
                        allFoodStr += "," + Food[i];
                    }
                }

                // we can ask the user that sent the request for permission here
                DialogResult res = System.Windows.Forms.MessageBox.Show(allFoodStr, "swap",
                                                MessageBoxButtons.YesNo,
MessageBoxIcon.Exclamation,MessageBoxDefaultButton.Button1);
                
                // The deadline is 10000 - 1000 = 9000 ms after receipt, leaving a second for the
                // reply to reach a requester that waits 10 s. A late Yes becomes No; a late No
                // stays No.
                DateTime end = start.AddMilliseconds(ResponseTimeOut - 1000); //minus one second because we'll be sending the SwapResponse back kind of slow
                //returns 1 if the first value was greater 0 if they're the same and -1 if the second was greater
                if (end.CompareTo(System.DateTime.Now) < 0 && res==DialogResult.Yes)
                {
                    res = DialogResult.No;
                    System.Windows.Forms.MessageBox.Show("you must respond " + ResponseTimeOut / 1000 + " secs after the request");
                }

                // DialogResult.ToString gives the enum name, "Yes" or "No".
                string response = res.ToString();
                string gIT = rVars[0];
                string wIT = rVars[1];
                SwapMessage swapMessage = new SwapMessage(person_asking, person_responding, wIT, gIT, response);
                if (SwapHandler != null)
                {
                    SwapHandler(this, swapMessage);
                }
                // The reply echoes the four received fields and appends the answer, giving the
                // five fields that client_ResponseEvent requires.
                return "SwapResponse:" + sendString + itemDelim + res.ToString();
            }
            else
            {
                // Any message without the "Swap:" prefix shows this box and returns an error
                // string.
                System.Windows.Forms.MessageBox.Show("There was a problem sending your response.");
                //android can not decide wheter a swap is a success until it's been sent from a particular peer
                //because two different peers can respond to the asking mac
                return "Invalid Message Recieved" + request;
            }
            

        }

        /// <summary>
        /// recieves stuff from the client
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="message"></param>
        private void client_ResponseEvent(object sender, AsyncMessage message)
        {
            if (message.Message.StartsWith("SwapResponse:"))
            {
                string res = message.Message.Replace("SwapResponse:", "");
                string[] rVars = res.Split(itemDelim);
                // Replies with fewer than five fields, or with peer strings that fail to parse,
                // are dropped without raising any event.
                if (rVars.Length < 5)
                {
                    return;
                }

                string gIT = rVars[0];
                string wIT = rVars[1];
                string sendingPeer = rVars[2];
                string respondingPeer = rVars[3];
                string response = rVars[4];

                SwapMessage swapMessage;
                try
                {
                    swapMessage = new SwapMessage(PeerFromString(sendingPeer), PeerFromString(respondingPeer), wIT, gIT, response);
                }
                catch (Exception)
                {
                    return;
                }
                if (SwapHandler != null)
                {
                    SwapHandler(this, swapMessage);
                }
            }
            else if (message.Message.StartsWith("ResponseTimedOut"))
            {
                // A timeout and a failed connection are both reported as "did not respond", but
                // only while a requested peer is recorded.
                if (DidNotRespondHandler != null && PersonWhoSwapWasRequested!=null)
                {
                    DidNotRespondHandler(this,PersonWhoSwapWasRequested);
                }
            }
            else if (message.Message.StartsWith("CanNotConnect"))
            {
                if (DidNotRespondHandler != null && PersonWhoSwapWasRequested != null)
                {
                    DidNotRespondHandler(this, PersonWhoSwapWasRequested);
                }
            }

        }
    } 
}
