/*
 * Holds the data shapes nested in the static partial class Snp: a yield record, a per-partner bulk
 * row whose total is derived from its Kalemler, a bulk check of warning and blocker string lists,
 * and a cost-share record.
 */
using CY.Veri;

namespace SuNobetiPro;

public static partial class Snp
{
    public sealed record VerimBilgisi(decimal Gercek, decimal Teorik, decimal Onceki, bool Uyari, string Mesaj, string FaturaNo);

    public sealed class TopluSatir
    {
        public long OrtakId { get; init; }
        public string OrtakAdi { get; init; } = "";
        public string Koy { get; init; } = "";
        public string Tur { get; init; } = "";
        public List<Kayit> Kalemler { get; } = [];
        /// <summary>
        /// Recomputed on every read: each Kalem's miktar × birim_fiyat × katsayi goes through
        /// Yuvarla to 2 places before summing. A null or empty katsayi counts as 1, so 3 × 1.255
        /// gives 3.765 before rounding.
        /// </summary>
        public decimal Toplam => Kalemler.Sum(k => Yuvarla(k.Ondalik("miktar") * k.Ondalik("birim_fiyat") * (Cevir.NullVeyaBos(k["katsayi"]) ? 1m : k.Ondalik("katsayi")), 2));
        public long KaynakBeyanId { get; set; }
        public List<long> SulamaKayitlari { get; } = [];
        public List<string> Kaynaklar { get; } = [];
        public string Not { get; set; }
    }

    public sealed class TopluKontrol
    {
        public List<string> BeyansizParseller { get; } = [];
        public List<string> TarifesiEksik { get; } = [];
        public List<string> AlanAsimi { get; } = [];
        public List<string> KontrolEdilmemis { get; } = [];
        public List<string> TahakkukEdilmemisKayit { get; } = [];
        public List<string> Engeller { get; } = [];
        /// <summary>
        /// Engeller is left out, so blockers never raise this warning count.
        /// </summary>
        public int ToplamUyari => BeyansizParseller.Count + TarifesiEksik.Count + AlanAsimi.Count + KontrolEdilmemis.Count + TahakkukEdilmemisKayit.Count;
    }

    public sealed record GiderPayi(long OrtakId, string Ad, decimal Olcu, decimal Pay);
}
