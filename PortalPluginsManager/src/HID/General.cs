/*
 * Runs commands over a secure session with a reader, and closes that session. SecureTransceive
 * opens the session through InitSecureChannel on first use. It then encodes a hex command string
 * with the SecureChannel, sends it through the SmartCardManager and decodes the reply body.
 * InitSecureChannel runs a two-round handshake and EndSecureChannel sends a terminate command; all
 * three read or set secureSessionActive on the SecureChannel they are given. At each step the
 * outgoing bytes are copied into a separate local buffer, because the reply is written into
 * receiveBuffer.
 */
using System;
using PortalPluginsManager.Utils;

namespace PortalPluginsManager.HID
{
    class General
    {
        /// <summary>
        /// Capacity of each local scratch buffer. Any encoded command or reply copied into one must
        /// fit, or Array.Copy throws.
        /// </summary>
        const int BUFFER_SIZE = 512;
        /// <summary>
        /// Returns true only when the session is up, the send succeeds and the reply decodes; the
        /// decoded reply is then in receiveBuffer, with its length in receiveBufferLen.
        /// receiveBuffer also receives the encoder's output, so whatever it held before the call is
        /// lost. dataForSam only selects SendToReader's last argument.
        /// </summary>
        public static bool SecureTransceive(SecureChannel hsc, SmartCardManager rdr, string dataStr, byte[] receiveBuffer, ref int receiveBufferLen, bool dataForSam)
        {
            //While debugging (running using visual studio), it is helpful to set a breakpoint here and see which instructions executed

            if (!hsc.secureSessionActive)
            {
                // Opens the session lazily. A failed handshake returns false before anything is
                // encoded or sent.
                hsc.secureSessionActive = InitSecureChannel(hsc, rdr);

                if (!hsc.secureSessionActive)
                    return false;
            }

            byte[] localBuffer = new byte[BUFFER_SIZE];
            int localLen = localBuffer.Length;


            HidUtils.DebugPrintString(dataStr, "[PCOM]   ");        //show the command in ASCII on the DebugWindow
            hsc.EncodeSecure(dataStr, receiveBuffer, ref receiveBufferLen); //Convert the command string to secure data  Sent-->returning the same array + len
            if (hsc.debugDisplayEncryptedData)
            {
                HidUtils.DebugPrintBuffer(receiveBuffer, receiveBufferLen, "[ECOM]   ");
            }

            // The encoded command is moved to localBuffer so that SendToReader can write its reply
            // into receiveBuffer without overwriting the request.
            Array.Copy(receiveBuffer, localBuffer, receiveBufferLen);
            localLen = receiveBufferLen;
            // receiveBufferLen is in/out for SendToReader: it goes in as the buffer's full
            // capacity and comes back as the reply length.
            receiveBufferLen = receiveBuffer.Length;
            //Transmit the secure data to the reader and return the response into the receiveBuffer array.  Incoming -->see receiveBuffer len
            if (dataForSam == true)
            {
                // The two branches differ only in the final argument passed to SendToReader.
                if (rdr.SendToReader(localBuffer, localLen, receiveBuffer, ref receiveBufferLen, true) == false)
                {


                    return false;
                }
            }
            else
            {
                if (rdr.SendToReader(localBuffer, localLen, receiveBuffer, ref receiveBufferLen, false) == false)
                {


                    return false;
                }
            }

            if (hsc.debugDisplayEncryptedData)
            {
                HidUtils.DebugPrintBuffer(receiveBuffer, receiveBufferLen, "[ERES]   ");
                
            }

            Array.Copy(receiveBuffer, localBuffer, receiveBufferLen);
            // The last two reply bytes are the plain status word, so only the bytes before them
            // are decoded; for example, a 20-byte reply hands 18 bytes to DecodeSecure.
            localLen = receiveBufferLen - 2; // remove status code / Non secure part of the response received is protected by what is called a status code.
            // Capacity is reset again so that DecodeSecure can write the plaintext back into
            // receiveBuffer.
            receiveBufferLen = receiveBuffer.Length;
            if (hsc.DecodeSecure(localBuffer, localLen, receiveBuffer, ref receiveBufferLen) == true)
            {
                HidUtils.DebugPrintBuffer(receiveBuffer, receiveBufferLen, "[PRES]   ");
                
            }
            else
            {
                return false;
            }

            return true;

        } //end SecureTransceive

        /// <summary>
        /// Marks the session active and returns true only when the handshake completes; the first
        /// reply must be longer than two bytes and end with 90 00.
        /// </summary>
        public static bool InitSecureChannel(SecureChannel hsc, SmartCardManager rdr)
        {
            bool result;

            byte[] localBuffer = new byte[BUFFER_SIZE];
            int localBufferLen = localBuffer.Length;
            byte[] receiveBuffer = new byte[BUFFER_SIZE];
            int receiveBufferLen = receiveBuffer.Length;

            Console.WriteLine("Setting up secure channel");

            // Do INIT
            receiveBufferLen = receiveBuffer.Length;
            // InitAuth writes the first handshake message into receiveBuffer, and it is copied out
            // before the send reuses that buffer.
            hsc.InitAuth(receiveBuffer, ref receiveBufferLen);
            Array.Copy(receiveBuffer, localBuffer, receiveBufferLen);
            localBufferLen = receiveBufferLen;
            receiveBufferLen = receiveBuffer.Length;
            HidUtils.DebugPrintBuffer(localBuffer, localBufferLen, DateTime.Now.ToString() + " - [> INIT] ");
            result = rdr.SendToReader(localBuffer, localBufferLen, receiveBuffer, ref receiveBufferLen, false);
            HidUtils.DebugPrintBuffer(receiveBuffer, receiveBufferLen, DateTime.Now.ToString() + " - [< INIT] ");

            //1)Check the status code from the incoming data.
            if ((receiveBufferLen > 2) && (receiveBuffer[receiveBufferLen - 2] == 0x90) && receiveBuffer[receiveBufferLen - 1] == 0x00)
            {
                // continue with sequence
                Array.Copy(receiveBuffer, localBuffer, receiveBufferLen);
                // The status word is dropped before ContAuth1. A 10-byte reply ending 90 00 hands
                // it 8 bytes, from which it builds the second message.
                localBufferLen = receiveBufferLen - 2;
                receiveBufferLen = receiveBuffer.Length;
                hsc.ContAuth1(localBuffer, localBufferLen, receiveBuffer, ref receiveBufferLen);
                Array.Copy(receiveBuffer, localBuffer, receiveBufferLen);
                localBufferLen = receiveBufferLen;
                receiveBufferLen = receiveBuffer.Length;
                HidUtils.DebugPrintBuffer(localBuffer, localBufferLen, DateTime.Now.ToString() + " - [> CONT] ");
                result = rdr.SendToReader(localBuffer, localBufferLen, receiveBuffer, ref receiveBufferLen, false);
                HidUtils.DebugPrintBuffer(receiveBuffer, receiveBufferLen, DateTime.Now.ToString() + " - [< CONT] ");
                Array.Copy(receiveBuffer, localBuffer, receiveBufferLen);
                // The second reply is trimmed by two bytes the same way. The verdict of ContAuth2
                // then replaces the earlier send results in result.
                localBufferLen = receiveBufferLen - 2;
                receiveBufferLen = receiveBuffer.Length;
                result = hsc.ContAuth2(localBuffer, localBufferLen);
            }
            else
            {
                result = false;
            }

            if (result)
            {
                hsc.secureSessionActive = true;
                Console.WriteLine("Secure channel established");
                return true;
            }
            else
            {
                Console.WriteLine("Error - SECURE CHANNEL FAILED ");
                return false;
            }

        }//end InitSecureChannel


        /// <summary>
        /// Sends the command built by GetTerminateCommand and lets CheckTerminateResponse judge the
        /// reply once its two status bytes are removed.
        /// </summary>
        public static bool EndSecureChannel(SecureChannel hsc, SmartCardManager rdr)
        {
            bool result;

            byte[] localBuffer = new byte[BUFFER_SIZE];
            int localBufferLen = localBuffer.Length;
            byte[] receiveBuffer = new byte[BUFFER_SIZE];
            int receiveBufferLen = receiveBuffer.Length;

            Console.WriteLine("Clearing secure channel...");
            receiveBufferLen = receiveBuffer.Length;
            hsc.GetTerminateCommand(receiveBuffer, ref receiveBufferLen);
            Array.Copy(receiveBuffer, localBuffer, receiveBufferLen);
            localBufferLen = receiveBufferLen;
            receiveBufferLen = receiveBuffer.Length;
            HidUtils.DebugPrintBuffer(localBuffer, localBufferLen, ("[>ENDSC] "));
            result = rdr.SendToReader(localBuffer, localBufferLen, receiveBuffer, ref receiveBufferLen, false);
            HidUtils.DebugPrintBuffer(receiveBuffer, receiveBufferLen, ("[<ENDSC] "));
            Array.Copy(receiveBuffer, localBuffer, receiveBufferLen);
            localBufferLen = receiveBufferLen - 2;
            receiveBufferLen = receiveBuffer.Length;
            result = hsc.CheckTerminateResponse(localBuffer, localBufferLen);

            if (result)
            {
                Console.WriteLine("Secure session terminated OK...");
                hsc.secureSessionActive = false;
                return true;
            }
            else
            {
                Console.WriteLine("Secure session termination error...");
                // On failure the session stays marked active, so later SecureTransceive calls keep
                // using it instead of starting a new handshake.
                hsc.secureSessionActive = true;
                return false;
            }

        }

        //----------------------------------------------------------------------------------
    }
}
