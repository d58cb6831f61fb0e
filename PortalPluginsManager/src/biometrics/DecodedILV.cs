/*
 * Holds one decoded record as its raw identifier, length and value byte arrays, plus an optional
 * list of nested records and a text message. CommandParser.parseILV fills the arrays, and it fills
 * the message only for TEMPLATE records.
 */
using System;
using System.Collections.Generic;

namespace PortalPluginsManager.biometrics
{
    public class DecodedILV
    {
        public byte[] identifier;
        public byte[] length;
        public byte[] value;
        /// <summary>
        /// The constructor does not set this list, so getSubILV returns null until setSubILV is
        /// called.
        /// </summary>
        private List<DecodedILV> subILV;

        private String message;
        public DecodedILV(byte[] identifier, byte[] length, byte[] value)
        {
            this.identifier = identifier;
            this.length = length;
            this.value = value;
        }
        public List<DecodedILV> getSubILV()
        {
            return subILV;
        }

        public void setSubILV(List<DecodedILV> subILV)
        {
            this.subILV = subILV;
        }

        public String getMessage()
        {
            return message;
        }

        public void setMessage(String message)
        {
            this.message = message;

        }
    }
}
