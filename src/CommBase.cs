/*
 * Defines the base for modem links: every virtual member returns an empty default (null, false, 0
 * or Handshake.None) and every setter discards its value, so a subclass overrides only what its
 * link supports. TrimMessage is the one shared helper, normalizing line breaks in text received
 * from the modem.
 */
using System;
using System.Text.RegularExpressions;

namespace ModemDoctorUSB
{
	public class CommBase
	{
        public CommBase()
        {
        }

        // returns settings for this component instance

        virtual public String Settings
        {
            get {return null;}
            set {}
        }
        
        virtual public Handshake FlowControl
        {
            get {return Handshake.None;}
            set {}
        }
        
        virtual public String Port
        {
            get {return null;}
        }
        
        virtual public Boolean Connected
        {
            get {return false;}
        }

        virtual public Boolean ReadyToSend
        {
            get {return false;}
        }

        virtual public Boolean DataSetReady
        {
            get {return false;}
        }

        virtual public Boolean Connect()
        {
            return false;
        }

        virtual public void Disconnect()
        {
        }

        virtual public Boolean SendCommand(String command)
        {
            return false;
        }

        virtual public void SendCommandAsync(String command)
        {
        }

        virtual public String Receive
        {
            get {return null;}
        }

        virtual public int TimeOut
        {
            get {return 0;}
            set {}
        }

        virtual public String Password
        {
            get {return null;}
            set {}
        }

        virtual public String Parse(String key)
        {
            return null;
        }

        protected string TrimMessage(String msg)
        {
            // Each run of CR and LF characters, in any mix, becomes a single CRLF pair:
            // "OK\r\r\n\nREADY" yields "OK\r\nREADY", and a lone "\n" also becomes "\r\n".
            return regex.Replace(msg, "\r\n");
        }

        /// <summary>
        /// Static, so one Regex instance serves every instance and subclass.
        /// </summary>
        private static Regex regex = new Regex(@"[\r\n]+");
    }
}
