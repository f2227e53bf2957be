/*
 * Base for request packets whose frame starts with a four-character function code and a
 * three-character data length, both written as ASCII. Subclasses supply DataLength and the
 * response parsing. SerializeRequestData clears and refills the shared frame list, so overrides
 * call it first and then append their payload.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Belrotor.PcPos.Core
{
    public abstract class PcPosPacketV1Base<T>
    {
        #region Fields

        private string _functionCode = "";
        private string _dataLength = "000";   
        internal List<byte> frame = new List<byte>();

        #endregion


        #region Properties

        public abstract string DataLength { get; }        
        public string FunctionCode
        {
            get
            {
                // Zero-padded on the left, so "12" becomes "0012"; longer codes are kept whole.
                return _functionCode.PadLeft(4, '0');
            }
            set
            {
                _functionCode = value.PadLeft(4, '0');
            }
        }

        #endregion


        #region Methods       

        public virtual byte[] SerializeRequestData()
        {
            try
            {
                frame.Clear();
                frame.AddRange(ASCIIEncoding.ASCII.GetBytes(FunctionCode));
                frame.AddRange(ASCIIEncoding.ASCII.GetBytes(DataLength));

                return frame.ToArray();
            }
            catch (Exception)
            {
                
                throw;
            }
        }

        

        public abstract T DeserializeResponseData(byte[] pResponse);

        #endregion
    }
}
