/*
 * Three enums give fixed integer codes to signature, certificate summary and per-certificate
 * results, so casting an int selects a member by its number.
 */
namespace GarveVex
{
    public enum SignatureCode
    {
        ToanVen = 1,
        DaChinhSua = 2,
        LoiDocCKS = 34,
        KhongTimThayCTS = 33,
        /// <summary>
        /// The values are not contiguous, so an int such as 31 casts to no named member here.
        /// </summary>
        KhongTimThayCKS = 30,
        SaiDinhDangXML = 35
    }

    public enum CertSumaryCode
    {
        TatCaCTSHopLe = 24,
        TatCaCTSDaKy = 25,
        CoMotCTSHopLe = 26,
        TatCaCTSKhongHL = 27,
        CTSKhongHLVaKhongTimThay = 28,
        TatCaKhongTimThay = 29,
        KhongTimThayCTS = 31,
        KhongCoTheCTS = 32,
        /// <summary>
        /// Values 33 to 35 reuse numbers from SignatureCode, so the same int names a different
        /// member depending on which enum it is cast to.
        /// </summary>
        KhongCoTheCKS = 33,
        CKSCQTKhongHopLe = 34,
        CQTDaKy = 35

    }

    public enum CertCode
    {
        HopLe = 1,
        KhongThuocBenBan = 2,
        ThuHoi = 3,
        KhongConHieuLuc = 4,
        KhongXacDinhHieuLuc = 5,
        KhongXacDinhThongTin = 6

    }
}
