// Stand-in for the POS terminal SDK (SSP1126.PcPos) and its device: no COM port or network
// connection is opened; the terminal answers each request from its input, once, on another thread.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SSP1126.PcPos.Infrastructure;

namespace SSP1126.PcPos.BaseClasses
{
    public class PcPosFactory : IDisposable
    {
        // The card that the stand-in terminal reads when a purchase is started on it.
        const string CardNumber = "6037991234567890";
        static int _serial;
        string _address = string.Empty;
        volatile bool _disposed;

        public event Action<PosResult> CardSwiped;
        public event Action<PosResult> PosResultReceived;

        public void SetCom(string port)
        {
            _address = port;
        }

        public void SetLan(string ip)
        {
            _address = ip;
        }

        public void Initialization(ResponseLanguage language, int timeout, AsyncType asyncType)
        {
        }

        public void BillRequest()
        {
            Answer(null, null);
        }

        public void MCIBillRequest()
        {
            Answer(null, null);
        }

        public void PosStarterPurchaseInit()
        {
            PosResult result = NewResult(null);
            result.CardNumberMask = CardNumber.Substring(0, 6) + new string('*', CardNumber.Length - 10) + CardNumber.Substring(CardNumber.Length - 4);
            using (SHA1 sha1 = SHA1.Create())
            {
                result.CardNumberHash_Sha1 = BitConverter.ToString(sha1.ComputeHash(Encoding.ASCII.GetBytes(CardNumber))).Replace("-", "");
            }
            result.PurchaseTypes = "1,2";
            Raise(() => CardSwiped, result);
        }

        public void BillPayment(string billId, string paymentId, string additionalData, string referenceData)
        {
            Answer(Check("bill id", billId) ?? Check("payment id", paymentId), null);
        }

        public void MCIBillInquery(string number, PhoneBillType billType)
        {
            Answer(Check("phone number", number), null);
        }

        public void MCIBillPayment(string number, PhoneBillType billType, string additionalData, string referenceData)
        {
            Answer(Check("phone number", number), null);
        }

        public void PcStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData, string terminalId, string purchaseId)
        {
            Answer(Check("amount", mainAmount), terminalId);
        }

        public void PosStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData, int purchaseType, string terminalId, string purchaseId)
        {
            Answer(Check("amount", mainAmount), terminalId);
        }

        public void Dispose()
        {
            _disposed = true;
        }

        static string Check(string name, string value)
        {
            if (string.IsNullOrEmpty(value) || value.Any(c => c < '0' || c > '9'))
            {
                return "Format error: the " + name + " '" + value + "' is empty or not numeric";
            }
            return null;
        }

        PosResult NewResult(string terminalId)
        {
            int serial = Interlocked.Increment(ref _serial);
            string digits = new string(_address.Where(char.IsDigit).ToArray()).PadLeft(8, '0');
            return new PosResult
            {
                TerminalId = string.IsNullOrEmpty(terminalId) ? digits.Substring(digits.Length - 8) : terminalId,
                SerialId = serial.ToString("D6"),
                RRN = DateTime.Now.ToString("yyMMdd") + serial.ToString("D6"),
                TxnDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")
            };
        }

        void Answer(string error, string terminalId)
        {
            PosResult result = NewResult(terminalId);
            result.ResponseCode = error == null ? "00" : "30";
            result.ResponseDescription = error ?? "Approved";
            Raise(() => PosResultReceived, result);
        }

        void Raise(Func<Action<PosResult>> handler, PosResult result)
        {
            Task.Run(() =>
            {
                Action<PosResult> raise = handler();
                if (!_disposed && raise != null)
                {
                    raise(result);
                }
            });
        }
    }
}
