/*
 * Sets up the SuNöbeti Pro product on top of ArayuzSektoru. The Marka block and the string
 * properties supply the brand and sign-in texts. Davranislar wires each table to hooks in Snp and
 * SnpArayuz: computed fields, before- and after-save and delete checks, detail panels, row
 * colours, list filters and action conditions. The same method registers action labels, dashboard
 * cards, reports, document templates with the conditions that offer them, custom pages, the demo
 * loader and the tests. EkranSenaryolari builds screen scenarios from the current data and skips
 * any whose sample record does not exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SuNobetiPro;

/// <summary>
/// SuNöbeti Pro ürün kurucusu — markası, ürün davranışları, sayfa, rapor ve belgeleri,
/// örnek firma yüklemesi ve ekran senaryoları.
/// </summary>
public sealed class SuNobetiProSektoru : ArayuzSektoru
{
    /// <summary>
    /// Brand record shown by the shell. Each GirisMaddeleri entry is a short key and a feature
    /// sentence separated by a single '|'.
    /// </summary>
    public override Marka Marka { get; } = new()
    {
        Ad = "SuNöbeti Pro",
        AsciiAd = "SuNobetiPro",
        UrunKodu = "SNP",
        Sektor = "Sulama Kooperatifleri ve Sulama Birlikleri",
        Slogan = "Su nöbeti, adil elektrik paylaştırma ve şeffaf tahsilat",
        Renk = "#0369a1",
        Ikon = "damla",
        Surum = "1.0.0",
        GirisMaddeleri = new[]
        {
            "takvim|Gece dilimine öncelik veren, debi ve borç kontrollü su nöbeti",
            "simsek|Üç zamanlı kuyu elektrik faturasını sulama saatine göre adil paylaştırma",
            "harita|Ortak, parsel (malik / işleten), kuyu, hidrant ve ürün beyanı",
            "cuzdan|Toplu tahakkuk, taksit, FIFO tahsilat, SMS ve su kesme yaptırımı",
            "kitap|DSİ tahsis, pompa verimi, genel kurul ve hazirun cetveli",
        },
    };

    public override string GirisBasligi =>
        "Su nöbeti, sayaç ve elektrik paylaştırmadan tahsilata kadar kooperatifin tüm işi.";

    public override string FirmaEtiketi => "Kooperatif / birlik";
    public override string FirmaOrnegi => "Örn. Kızılyazı Köyü Tarımsal Sulama Kooperatifi";
    public override string DemoFirmaAdi => "Kızılyazı Köyü Tarımsal Sulama Kooperatifi";

    #region Davranışlar

    /// <summary>
    /// Each registration is keyed by a table name ("ortak", "parsel", …) or a page, report or
    /// document slug, so a key here must match the one used elsewhere. The work is delegated to
    /// Snp, SnpArayuz and the report, document and page classes.
    /// </summary>
    public override void Davranislar(Davranis d)
    {
        // ortak —
        d.Sanal("ortak", "kimlik_maskeli", (k, app) =>
        {
            // Legal entities ("tuzel") are identified by vkn and everyone else by tckn, so one
            // masked field serves both person types.
            string kimlikNo = k.Metin("kisi_turu") == "tuzel" ? k.Metin("vkn") : k.Metin("tckn");
            // Without identity permission there are three outcomes. A user who may see money gets
            // Snp.Maske of the number. Any other user gets "•••" for a non-empty number and "" for
            // an empty one. The full number is returned only past the KimlikGorur check.
            if (!Snp.KimlikGorur(app)) return Snp.ParaGorur(app) ? Snp.Maske(kimlikNo) : kimlikNo.Length > 0 ? "•••" : "";
            return kimlikNo;
        });
        d.Sanal("ortak", "toplam_dekar", (k, app) => Snp.IsletilenDekar(app, k.Id));
        // Money fields return null rather than a number when ParaGorur is false. The column is
        // then blank instead of showing a misleading zero.
        d.Sanal("ortak", "bakiye", (k, app) => Snp.ParaGorur(app) ? Snp.Bakiye(app, k.Id) : null);
        d.Sanal("ortak", "vadesi_gecmis_borc", (k, app) => Snp.ParaGorur(app) ? Snp.VadesiGecmis(app, k.Id) : null);
        d.KaydetOnce("ortak", (k, eski, app, kl) => Snp.OrtakOnce(k, eski, app));
        d.KaydetSonra("ortak", (k, eski, app, kl) => Snp.OrtakSonra(k, eski, app));
        d.SilOnce("ortak", Snp.OrtakSilOnce);
        d.DetayEk("ortak", SnpArayuz.OrtakOzeti);
        // Checks run top to bottom and the first match wins. "plandan_cikarildi" is red,
        // "istisna_onayli" is purple, an exit status or "pasif" is grey, and a warning or any
        // overdue debt is yellow. For example, a passive member with overdue debt shows grey,
        // because the grey test comes before the yellow one.
        d.SatirRengi("ortak", (k, app) =>
            k.Metin("su_kesme_durumu") == "plandan_cikarildi" ? "kirmizi" :
            k.Metin("su_kesme_durumu") == "istisna_onayli" ? "mor" :
            Snp.CikisDurumlari.Contains(k.Metin("durum")) || k.Metin("durum") == "pasif" ? "gri" :
            k.Metin("su_kesme_durumu") == "uyari" || k.Ondalik("vadesi_gecmis_borc") > 0 ? "sari" : null);

        // parsel —
        d.KaydetOnce("parsel", (k, eski, app, kl) => Snp.ParselOnce(k, eski, app));
        d.DetayEk("parsel", SnpArayuz.ParselOzeti);
        // Inactive parcels are grey. Active parcels are yellow only when cks_kayitli is false and
        // otherwise get no colour.
        d.SatirRengi("parsel", (k, app) => k.Bool("aktif") ? (k.Bool("cks_kayitli") ? null : "sari") : "gri");

        // su kaynağı —
        d.Sanal("su_kaynagi", "gercek_kwh_m3", (k, app) => Snp.Verim(app, k).Gercek);
        d.KaydetOnce("su_kaynagi", (k, eski, app, kl) => Snp.KaynakOnce(k, eski, app));
        d.SilOnce("su_kaynagi", Snp.KaynakSilOnce);
        d.DetayEk("su_kaynagi", SnpArayuz.KaynakOzeti);
        // For a user Snp.Bekci accepts, the source list is limited to rows whose sorumlu_bekci
        // equals the ":kullanici" token. Other users get no extra condition.
        d.ListeKosul("su_kaynagi", app => Snp.Bekci(app) ? new Kosul { ["sorumlu_bekci"] = ":kullanici" } : null);
        // A breakdown or a tahsis_kullanim_orani of 100 or more is red. Maintenance or a ratio of
        // 80 or more is yellow. For example, an active source at 85 is yellow and one at 100 is
        // red, while a closed source at 90 is still yellow because the yellow test comes before
        // the grey one.
        d.SatirRengi("su_kaynagi", (k, app) =>
            k.Metin("durum") == "arizali" || k.Ondalik("tahsis_kullanim_orani") >= 100 ? "kirmizi" :
            k.Metin("durum") == "bakimda" || k.Ondalik("tahsis_kullanim_orani") >= 80 ? "sari" :
            k.Metin("durum") == "kapali" ? "gri" : null);
        // Action 0 on a water source is allowed only while its durum is not "kapali".
        d.IslemKosulu("su_kaynagi", 0, (k, app) => k.Metin("durum") != "kapali");

        // hidrant —
        d.SatirRengi("hidrant", (k, app) => k.Metin("durum") == "arizali" ? "kirmizi" :
            k.Metin("durum") == "kapali" ? "gri" : null);

        // nöbet sezonu —
        d.KaydetOnce("sezon", (k, eski, app, kl) => Snp.SezonOnce(k, eski, app));
        d.SilOnce("sezon", Snp.SezonSilOnce);
        d.DetayEk("sezon", SnpArayuz.SezonOzeti);
        // Action 0 on a season is allowed only in the "beyan_acik", "tahakkuk_edildi" or "taslak"
        // states.
        d.IslemKosulu("sezon", 0, (k, app) =>
            k.Metin("durum") is "beyan_acik" or "tahakkuk_edildi" or "taslak");

        // ürün tarifesi —
        d.KaydetOnce("urun_tarife", (k, eski, app, kl) => Snp.UrunTarifeOnce(k, eski, app));

        // ürün beyanı —
        d.KaydetOnce("urun_beyan", (k, eski, app, kl) => Snp.BeyanOnce(k, eski, app, kl));
        d.KaydetSonra("urun_beyan", (k, eski, app, kl) => Snp.BeyanSonra(k, app));
        d.SilOnce("urun_beyan", Snp.BeyanSilOnce);
        d.DetayEk("urun_beyan", SnpArayuz.BeyanOzeti);
        d.SatirRengi("urun_beyan", (k, app) =>
            k.Metin("kontrol_durumu") == "uyumsuz" ? "kirmizi" :
            k.Bool("gec_beyan") ? "turuncu" :
            k.Metin("kontrol_durumu") == "beyan" ? "sari" : null);

        // sulama planı —
        d.KaydetOnce("sulama_plani", (k, eski, app, kl) => Snp.PlanOnce(k, eski, app, kl));
        d.KaydetSonra("sulama_plani", (k, eski, app, kl) => Snp.PlanSonra(k, app));
        d.SilOnce("sulama_plani", Snp.PlanSilOnce);
        d.DetayEk("sulama_plani", SnpArayuz.PlanOzeti);
        // Closed plans are grey and drafts are yellow. Only after those two checks does a positive
        // bekletilen_ortak_sayisi turn a plan orange.
        d.SatirRengi("sulama_plani", (k, app) => k.Metin("durum") == "kapandi" ? "gri" :
            k.Metin("durum") == "taslak" ? "sari" : k.Tam("bekletilen_ortak_sayisi") > 0 ? "turuncu" : null);

        // sulama hareketi —
        d.KaydetOnce("sulama_kaydi", (k, eski, app, kl) => Snp.SulamaOnce(k, eski, app));
        d.KaydetSonra("sulama_kaydi", (k, eski, app, kl) => Snp.SulamaSonra(k, eski, app));
        d.SilOnce("sulama_kaydi", Snp.SulamaSilOnce);
        d.SilSonra("sulama_kaydi", Snp.SulamaSilSonra);
        // Matches the water-source filter for Bekci users. Irrigation records are limited with an
        // SQL IN list built by Snp.Idler from the sources returned by Snp.BekciKaynaklari.
        d.ListeKosul("sulama_kaydi", app => Snp.Bekci(app)
            ? new Kosul { "`su_kaynagi_id` IN (" + Snp.Idler(Snp.BekciKaynaklari(app)) + ")" }
            : null);
        // A suspect meter or a "kacak" record is red, whichever the type. "plan_disi" is yellow
        // only when neither of those applies.
        d.SatirRengi("sulama_kaydi", (k, app) => k.Bool("sayac_supheli") || k.Metin("tur") == "kacak"
            ? "kirmizi" : k.Metin("tur") == "plan_disi" ? "sari" : null);

        // elektrik faturası —
        d.KaydetOnce("elektrik_fatura", (k, eski, app, kl) => Snp.FaturaOnce(k, eski, app));
        d.SilOnce("elektrik_fatura", Snp.FaturaSilOnce);
        d.DetayEk("elektrik_fatura", SnpArayuz.FaturaOzeti);
        d.IslemKosulu("elektrik_fatura", 0, (k, app) => k.Metin("paylastirma_durumu") != "iptal");
        // An unpaid invoice turns red when Tr.GunFarki from today to son_odeme_tarihi is 3 or
        // less. The Bos check stops an empty date from reaching GunFarki. A not-yet-split invoice
        // ("bekliyor" or "onizleme") is yellow only if that red case does not apply.
        d.SatirRengi("elektrik_fatura", (k, app) =>
            k.Metin("odeme_durumu") == "odenmedi" && !k.Bos("son_odeme_tarihi")
            && Tr.GunFarki(Tr.Bugun(), k.Metin("son_odeme_tarihi")) <= 3 ? "kirmizi" :
            k.Metin("paylastirma_durumu") is "bekliyor" or "onizleme" ? "sari" : null);

        // tahakkuk —
        d.KaydetOnce("tahakkuk", (k, eski, app, kl) => Snp.TahakkukOnce(k, eski, app, kl));
        d.KaydetSonra("tahakkuk", (k, eski, app, kl) => Snp.TahakkukSonra(k, eski, app));
        d.SilOnce("tahakkuk", Snp.TahakkukSilOnce);
        d.DetayEk("tahakkuk", SnpArayuz.TahakkukOzeti);
        d.SatirRengi("tahakkuk", (k, app) => k.Metin("durum") == "iptal" ? "gri" : k.Metin("durum") == "taslak" ? "sari" : null);

        // taksit —
        d.Sanal("taksit", "gecikme_gun", (k, app) => (long)Snp.GecikmeGun(k));
        // The out value of GecikmeTutari is discarded because only the amount is shown, and the
        // amount is hidden from users without money permission.
        d.Sanal("taksit", "gecikme_tutari", (k, app) => Snp.ParaGorur(app) ? Snp.GecikmeTutari(app, k, out _) : null);
        d.KaydetOnce("taksit", (k, eski, app, kl) => Snp.TaksitOnce(k, eski, app));
        d.SilOnce("taksit", Snp.TaksitSilOnce);
        // "odendi" and "iptal" are tested first, so a late instalment that is already paid or
        // cancelled shows grey and not red.
        d.SatirRengi("taksit", (k, app) =>
            k.Metin("durum") is "odendi" or "iptal" ? "gri" :
            Snp.GecikmeGun(k) > 0 ? "kirmizi" : k.Metin("durum") == "kismi" ? "sari" : null);

        // tahsilat —
        d.KaydetOnce("tahsilat", (k, eski, app, kl) => Snp.TahsilatOnce(k, eski, app, kl));
        d.KaydetSonra("tahsilat", (k, eski, app, kl) => Snp.TahsilatSonra(k, eski, app));
        d.SilOnce("tahsilat", Snp.TahsilatSilOnce);
        d.DetayEk("tahsilat", SnpArayuz.TahsilatOzeti);
        // A cancelled collection is grey. Otherwise any remaining advance (avans_kalan > 0) marks
        // it blue.
        d.SatirRengi("tahsilat", (k, app) => k.Bool("iptal") ? "gri" : k.Ondalik("avans_kalan") > 0 ? "mavi" : null);

        // gider —
        d.KaydetOnce("gider", (k, eski, app, kl) => Snp.GiderOnce(k, eski, app));
        d.KaydetSonra("gider", (k, eski, app, kl) => Snp.GiderSonra(k, eski, app));
        d.SilOnce("gider", Snp.GiderSilOnce);
        // Action 0 on an expense is offered only when it is to be shared out to members and has
        // not been shared yet. The row-colour rule below uses the same pair of flags.
        d.IslemKosulu("gider", 0, (k, app) => k.Bool("ortaklara_dagitilacak") && !k.Bool("dagitildi"));
        // Repair and pipe or hydrant categories are orange first, so an undistributed repair
        // expense shows orange, not yellow.
        d.SatirRengi("gider", (k, app) => k.Metin("kategori") is "ariza_onarim" or "boru_hidrant" ? "turuncu" :
            k.Bool("ortaklara_dagitilacak") && !k.Bool("dagitildi") ? "sari" : null);

        // tutanak —
        d.KaydetOnce("tutanak", (k, eski, app, kl) => Snp.TutanakOnce(k, eski, app));
        d.KaydetSonra("tutanak", (k, eski, app, kl) => Snp.TutanakSonra(k, eski, app));
        d.SilOnce("tutanak", Snp.TutanakSilOnce);
        d.SatirRengi("tutanak", (k, app) => k.Metin("durum") == "iptal" ? "gri" : k.Metin("durum") == "acik" ? "sari" : null);

        // toplantı —
        d.KaydetOnce("toplanti", (k, eski, app, kl) => Snp.ToplantiOnce(k, eski, app));
        d.DetayEk("toplanti", SnpArayuz.ToplantiOzeti);
        // A held general assembly (Snp.GenelKurulMu) without quorum (yeter_sayi_saglandi false) is
        // red. A postponed meeting is grey.
        d.SatirRengi("toplanti", (k, app) => k.Metin("durum") == "ertelendi" ? "gri" :
            k.Metin("durum") == "yapildi" && Snp.GenelKurulMu(k) && !k.Bool("yeter_sayi_saglandi") ? "kirmizi" : null);

        // bildirim —
        d.KaydetOnce("bildirim_kaydi", (k, eski, app, kl) => Snp.BildirimOnce(k, eski, app));
        d.KaydetSonra("bildirim_kaydi", (k, eski, app, kl) => Snp.BildirimSonra(k, eski, app));

        // banka / çks —
        d.KaydetOnce("banka_hareket", (k, eski, app, kl) => Snp.BankaOnce(k, eski, app));
        d.KaydetOnce("cks_kayit", (k, eski, app, kl) => Snp.CksOnce(k, eski, app));
        // A ÇKS row that is not linked to both a member and a parcel is red.
        d.SatirRengi("cks_kayit", (k, app) => k.Bos("ortak_id") || k.Bos("parsel_id") ? "kirmizi" : null);

        // İşlem adları —
        d.IslemAdi("su_kesme_onerisi", "Su kesme önerildi");
        d.IslemAdi("su_kesme_kalkti", "Su kesme kalktı");
        d.IslemAdi("su_kesme_onay", "Su nöbetinden çıkarıldı");
        d.IslemAdi("su_kesme_degisti", "Su kesme durumu değişti");
        d.IslemAdi("supheli_sayac", "Şüpheli sayaç");
        d.IslemAdi("tahakkuk_kesinlesti", "Tahakkuk kesinleşti");
        d.IslemAdi("tahakkuk_iptal", "Tahakkuk iptal edildi");
        d.IslemAdi("tahsilat_iptal", "Tahsilat iptal edildi");
        d.IslemAdi("toplu_tahakkuk", "Toplu tahakkuk");
        d.IslemAdi("paylastirma", "Elektrik paylaştırıldı");
        d.IslemAdi("paylastirma_geri", "Paylaştırma geri alındı");
        d.IslemAdi("gider_dagitim", "Gider dağıtıldı");
        d.IslemAdi("plan_yayin", "Su nöbeti yayınlandı");
        d.IslemAdi("sms_dosyasi", "SMS gönderim dosyası");
        d.IslemAdi("ihtar", "İhtar düzenlendi");

        // pano özetleri —
        d.PanoOzel(0, SnpArayuz.PanoBugunNobet);
        d.PanoOzel(1, SnpArayuz.PanoAlacak);
        d.PanoOzel(2, SnpArayuz.PanoTahsilatOrani);
        d.PanoOzel(3, SnpArayuz.PanoFaturalar);
        d.PanoOzel(4, SnpArayuz.PanoKaynakEnerji);
        d.PanoOzel(5, SnpArayuz.PanoTahsis);
        d.PanoOzel(6, SnpArayuz.PanoBeyan);
        d.PanoOzel(7, SnpArayuz.PanoBorclular);
        d.PanoOzel(8, SnpArayuz.PanoAriza);
        d.PanoOzel(9, SnpArayuz.PanoYasalTarihler);

        // Raporlar —
        d.Rapor("borc-yaslandirma", SnpRaporlar.BorcYaslandirma);
        d.Rapor("tahakkuk-tahsilat", SnpRaporlar.TahakkukTahsilat);
        d.Rapor("urun-deseni", SnpRaporlar.UrunDeseni);
        d.Rapor("elektrik-dokumu", SnpRaporlar.ElektrikDokumu);
        d.Rapor("kaynak-enerji", SnpRaporlar.KaynakEnerji);
        d.Rapor("nobet-gerceklesme", SnpRaporlar.NobetGerceklesme);
        d.Rapor("dsi-tahsis", SnpRaporlar.DsiTahsis);
        d.Rapor("gelir-gider", SnpRaporlar.GelirGider);
        d.Rapor("cks-karsilastirma", SnpRaporlar.CksKarsilastirma);
        d.Rapor("tahsilat-gunlugu", SnpRaporlar.TahsilatGunlugu);
        d.Rapor("tutanak-yaptirim", SnpRaporlar.TutanakYaptirim);

        // Belge şablonları —
        d.BelgeKosulu("ihtarname", (k, app) => Snp.VadesiGecmis(app, k.Id) > 0);
        d.BelgeKosulu("su-kesme-bildirimi", (k, app) => k.Metin("su_kesme_durumu") == "plandan_cikarildi");
        d.BelgeKosulu("borcsuzluk-yazisi", (k, app) => Snp.BorcsuzlukVerilebilir(app, k.Id));
        d.BelgeKosulu("ortaklik-belgesi", (k, app) => k.Metin("uyelik_turu") == "ortak" && k.Metin("durum") == "aktif");
        d.BelgeKosulu("makbuz", (k, app) => !k.Bool("iptal"));
        d.BelgeKosulu("borc-bildirim", (k, app) => k.Metin("durum") == "kesinlesti");
        d.BelgeKosulu("paylastirma-cetveli", (k, app) => k.Metin("paylastirma_durumu") != "iptal");
        d.BelgeKosulu("genel-kurul-cagri", (k, app) => Snp.GenelKurulMu(k));
        d.BelgeKosulu("hazirun-cetveli", (k, app) => Snp.GenelKurulMu(k));
        d.BelgeKosulu("vekaletname", (k, app) => Snp.GenelKurulMu(k));
        // The decision-copy template appears only when the meeting has at least one toplanti_karar
        // row. The count query takes the meeting id as its single parameter.
        d.BelgeKosulu("yk-karar-ornegi", (k, app) =>
            app.Db.DegerTam("SELECT COUNT(*) FROM `toplanti_karar` WHERE `toplanti_id` = ?", k.Id) > 0);
        ArayuzUzantilari.BelgeYaz(d, "hesap-ekstresi", SnpBelgeler.HesapEkstresi);
        ArayuzUzantilari.BelgeYaz(d, "ihtarname", SnpBelgeler.Ihtarname);
        ArayuzUzantilari.BelgeYaz(d, "su-kesme-bildirimi", SnpBelgeler.SuKesmeBildirimi);
        ArayuzUzantilari.BelgeYaz(d, "borcsuzluk-yazisi", SnpBelgeler.BorcsuzlukYazisi);
        ArayuzUzantilari.BelgeYaz(d, "ortaklik-belgesi", SnpBelgeler.OrtaklikBelgesi);
        ArayuzUzantilari.BelgeYaz(d, "makbuz", SnpBelgeler.Makbuz);
        ArayuzUzantilari.BelgeYaz(d, "borc-bildirim", SnpBelgeler.BorcBildirim);
        ArayuzUzantilari.BelgeYaz(d, "beyan-formu", SnpBelgeler.BeyanFormu);
        ArayuzUzantilari.BelgeYaz(d, "su-nobeti-cizelgesi", SnpBelgeler.NobetCizelgesi);
        ArayuzUzantilari.BelgeYaz(d, "paylastirma-cetveli", SnpBelgeler.PaylastirmaCetveli);
        ArayuzUzantilari.BelgeYaz(d, "tespit-tutanagi", SnpBelgeler.TespitTutanagi);
        ArayuzUzantilari.BelgeYaz(d, "genel-kurul-cagri", SnpGenelKurulBelgeleri.Cagri);
        ArayuzUzantilari.BelgeYaz(d, "hazirun-cetveli", SnpGenelKurulBelgeleri.Hazirun);
        ArayuzUzantilari.BelgeYaz(d, "vekaletname", SnpGenelKurulBelgeleri.Vekaletname);
        ArayuzUzantilari.BelgeYaz(d, "ortak-listesi", SnpGenelKurulBelgeleri.OrtakListesi);
        ArayuzUzantilari.BelgeYaz(d, "yk-karar-ornegi", SnpGenelKurulBelgeleri.KararOrnegi);

        // Sayfalar —
        d.Sayfa("su-nobeti", SuNobetiSayfasi.Ciz);
        d.Sayfa("saha-giris", SahaGirisSayfasi.Ciz);
        d.Sayfa("elektrik-paylastirma", PaylastirmaSayfasi.Ciz);
        d.Sayfa("toplu-tahakkuk", TopluTahakkukSayfasi.Ciz);
        d.Sayfa("tahsilat-masasi", TahsilatMasasiSayfasi.Ciz);

        // Örnek
        d.Demo(SnpDemo.Yukle);
        SnpTestler.Kaydet(d);
    }

    /// <summary>
    /// This is a lazy iterator, so each query runs only when enumeration reaches it. A scenario is
    /// a name, a target ("s:" for a page, "v:" for a table view) and its parameters. Data-dependent
    /// scenarios are skipped when their query finds nothing.
    /// </summary>
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // Önerilmiş nöbet.
        var kaynak = app.Listele("su_kaynagi", new Kosul { ["durum"] = "aktif" }, "kaynak_kodu ASC", 1).FirstOrDefault();
        if (kaynak != null)
        {
            yield return new EkranSenaryosu("sayfa-su-nobeti-oneri", "s:su-nobeti",
                new { kaynak = kaynak.Id, oneri = "1" });
            yield return new EkranSenaryosu("sayfa-saha-giris-kaynak", "s:saha-giris",
                new { kaynak = kaynak.Id });
        }

        // An array value in Kosul matches either state. The newest invoice by donem_bitis is
        // taken.
        var paylastirmaBekleyen = app.Listele("elektrik_fatura",
            new Kosul { ["paylastirma_durumu"] = new[] { "bekliyor", "onizleme" } }, "donem_bitis DESC", 1).FirstOrDefault();
        if (paylastirmaBekleyen != null)
        {
            yield return new EkranSenaryosu("sayfa-elektrik-paylastirma-onizleme", "s:elektrik-paylastirma",
                new { fatura = paylastirmaBekleyen.Id });
        }
        var kesinlesmis = app.Listele("elektrik_fatura",
            new Kosul { ["paylastirma_durumu"] = "paylastirildi" }, "donem_bitis DESC", 1).FirstOrDefault();
        if (kesinlesmis != null)
        {
            yield return new EkranSenaryosu("sayfa-elektrik-paylastirma-kesin", "s:elektrik-paylastirma",
                new { fatura = kesinlesmis.Id });
        }

        // Yielded on every run because it needs no sample record, like the two tahsilat-masasi
        // tabs below.
        yield return new EkranSenaryosu("sayfa-toplu-tahakkuk-gecikme", "s:toplu-tahakkuk",
            new { mod = "gecikme" });
        // The newest expense (highest id) that is marked for sharing and not yet shared.
        var dagitilacak = app.Listele("gider",
            new Kosul { ["ortaklara_dagitilacak"] = 1, ["dagitildi"] = 0 }, "id DESC", 1).FirstOrDefault();
        if (dagitilacak != null)
        {
            yield return new EkranSenaryosu("sayfa-toplu-tahakkuk-gider", "s:toplu-tahakkuk",
                new { mod = "gider", id = dagitilacak.Id });
        }

        // Picks the member with the largest total kalan over open or partial instalments due
        // before today. A result of 0 skips the scenario.
        long ortak = app.Db.DegerTam("SELECT `ortak_id` FROM `taksit` WHERE `durum` IN ('acik','kismi') AND `vade_tarihi` < ? " +
            "GROUP BY `ortak_id` ORDER BY SUM(`kalan`) DESC LIMIT 1", Tr.Bugun());
        if (ortak != 0)
        {
            yield return new EkranSenaryosu("sayfa-tahsilat-masasi-ortak", "s:tahsilat-masasi",
                new { ortak, tutar = "2500" });
        }
        yield return new EkranSenaryosu("sayfa-tahsilat-masasi-borclar", "s:tahsilat-masasi", new { sekme = "borclar" });
        yield return new EkranSenaryosu("sayfa-tahsilat-masasi-banka", "s:tahsilat-masasi", new { sekme = "banka" });

        // Su nöbetinden çıkarılmış ortak — kırmızı işaret.
        var plandanCikarilan = app.Listele("ortak", new Kosul { ["su_kesme_durumu"] = "plandan_cikarildi" }, "id ASC", 1).FirstOrDefault();
        if (plandanCikarilan != null)
        {
            // Opens the member table view on the first member taken out of the water rota, with
            // that member's id as the parameter.
            yield return new EkranSenaryosu("liste-ortak-borclu", "v:ortak", plandanCikarilan.Id);
        }
    }

    #endregion
}
