// Stand-in for the POS terminal SDK (SSP1126.PcPos) and its device: a terminal's answer, as the
// service reads it.
namespace SSP1126.PcPos.Infrastructure
{
    public class PosResult
    {
        public string TerminalId { get; set; }
        public string ResponseCode { get; set; }
        public string SerialId { get; set; }
        public string RRN { get; set; }
        public string ResponseDescription { get; set; }
        public string TxnDate { get; set; }
        public string CardNumberHash_Sha1 { get; set; }
        public string CardNumberMask { get; set; }
        public string PurchaseTypes { get; set; }
    }

    public enum ResponseLanguage
    {
        Persian,
        English
    }

    public enum AsyncType
    {
        ASYNC
    }

    public enum PhoneBillType
    {
        MidTerm,
        EndTerm
    }
}
