using CY.Veri;
using Xunit;

namespace SuNobetiPro.Tests;

/// <summary>
/// The demo company: a second, untouched demo load (other tests add records to the shared one),
/// checked against what src/SnpDemo.cs itself sets up whatever the date.
/// </summary>
[Collection("Demo")]
public sealed class DemoTestleri
{
    [Fact]
    public void DemoSirketiKodununKurduguKayitlarlaYuklenir()
    {
        var d = new Davranis();
        DemoFirma.Kaydet(d);
        using var app = DemoFirma.Ac(d);
        d.DemoYukle!(app);
        var o = app.Listele("ortak", null, "id ASC");
        var sezonlar = app.Listele("sezon", null, "baslangic ASC");
        var cari = sezonlar[1];

        // 26 members: 12/8/3/3 by village, two tenants and a water user; one left, one died (heir named), one expelled.
        Assert.Equal(26, o.Count);
        Assert.Equal([12, 8, 3, 3], new[] { "Kızılyazı", "Yeşilyurt", "Hotamış", "Akçasu" }.Select(k => o.Count(x => x.Metin("koy_mahalle") == k)));
        Assert.Equal(["kiraci_kullanici", "kiraci_kullanici", "su_kullanicisi"], o.Select(x => x.Metin("uyelik_turu")).Where(u => u != "ortak"));
        Assert.Equal(("istifa", "vefat", "ihrac"), (o[20].Metin("durum"), o[16].Metin("durum"), o[24].Metin("durum")));
        Assert.False(o[16].Bos("mirasci_temsilci") || o[24].Bos("cikis_karar_no"));
        Assert.Equal(23, o.Count(x => x.Metin("durum") == "aktif"));
        // The leaver's parcels went to member 21 as tenant; the expelled member's were deactivated.
        Assert.Equal(0, app.Say("parsel", new Kosul { ["isleten_id"] = o[20].Id }));
        Assert.True(app.Say("parsel", new Kosul { ["malik_id"] = o[20].Id, ["isleten_id"] = o[21].Id, ["mulkiyet"] = "kiraci" }) > 0);
        Assert.Equal(0, app.Say("parsel", new Kosul { ["malik_id"] = o[24].Id, ["aktif"] = 1 }));
        Assert.Equal(o[7].Id, app.Listele("parsel", new Kosul { ["malik_id"] = o[3].Id }, "id ASC", 1)[0].Tam("isleten_id"));

        Assert.Equal((3L, 11L, 1L, 18L), (app.Say("su_kaynagi", null), app.Say("hidrant", null),
            app.Say("hidrant", new Kosul { ["durum"] = "arizali" }), app.Say("urun_tarife", null)));
        Assert.Equal(["kapandi", "tahakkuk_edildi"], sezonlar.Select(s => s.Metin("durum")));
        // Members 11 and 19 have not declared this season; member 6 declared late.
        Assert.Equal(0, app.Say("urun_beyan", new Kosul { ["sezon_id"] = cari.Id, ["ortak_id"] = new[] { o[11].Id, o[19].Id, o[24].Id } }));
        Assert.True(app.Listele("urun_beyan", new Kosul { ["sezon_id"] = cari.Id, ["ortak_id"] = o[6].Id }).Single().Bool("gec_beyan"));

        // The season's bulk accruals are final with the season's three instalments from its first due date.
        var toplu = app.Listele("tahakkuk", new Kosul { ["sezon_id"] = cari.Id, ["tur"] = new[] { "su_ucreti", "aidat", "altyapi" } });
        Assert.NotEmpty(toplu);
        Assert.All(toplu, t => Assert.Equal(("kesinlesti", 3L, cari.Metin("ilk_vade")), (t.Metin("durum"),
            app.Say("taksit", new Kosul { ["tahakkuk_id"] = t.Id }),
            app.Db.DegerMetin("SELECT MIN(`vade_tarihi`) FROM `taksit` WHERE `tahakkuk_id` = ?", t.Id))));
        Assert.All(toplu.Where(t => t.Metin("tur") == "aidat"), t => Assert.Equal(750m, t.Ondalik("toplam")));
        // Each finalised bill is charged in full plus the season's 5 % management share.
        foreach (var f in app.Listele("elektrik_fatura", new Kosul { ["paylastirma_durumu"] = "paylastirildi" }))
        {
            var pay = app.Db.DegerOndalik("SELECT SUM(`toplam`) FROM `tahakkuk` WHERE `kaynak_fatura_id` = ? AND `durum` = 'kesinlesti'", f.Id);
            Assert.InRange(pay - f.Ondalik("toplam_tutar") * 1.05m, -0.1m, 0.1m);
        }

        // One receipt was cancelled and re-issued at 90 %.
        var iptal = app.Listele("tahsilat", new Kosul { ["iptal"] = 1 }).Single();
        var yeni = app.Listele("tahsilat", new Kosul { ["aciklama"] = iptal.Metin("makbuz_no") + " yerine" }).Single();
        Assert.Equal(Snp.Yuvarla(iptal.Ondalik("tutar") * 0.9m, 0), yeni.Ondalik("tutar"));
        // Six bank lines; the first matched by member number (member 3, 2.400 ₺) became a receipt.
        var banka = app.Listele("banka_hareket", null, "id ASC");
        Assert.Equal(6, banka.Count);
        Assert.Equal(["tahsilata_donustu", "bekliyor", "bekliyor", "bekliyor", "bekliyor", "bekliyor"], banka.Select(b => b.Metin("durum")));
        var makbuz = app.Bul("tahsilat", banka[0].Tam("tahsilat_id"))!;
        Assert.Equal((o[3].Id, 2400m, "havale_eft"), (makbuz.Tam("ortak_id"), makbuz.Ondalik("tutar"), makbuz.Metin("odeme_sekli")));
        Assert.Equal(("tckn", o[5].Id, "yok"), (banka[1].Metin("eslesme_yontemi"), banka[1].Tam("onerilen_ortak_id"), banka[5].Metin("eslesme_yontemi")));

        // A warned or removed member is over the threshold; once the desk opens (its scan), so is every member over it.
        Assert.All(o.Where(x => x.Metin("su_kesme_durumu") is "uyari" or "plandan_cikarildi"), x => Assert.True(Snp.EsikAsildi(app, x.Id)));
        Snp.YaptirimTara(app);
        Assert.All(app.Listele("ortak", new Kosul { ["su_kesme_durumu !="] = "istisna_onayli" }),
            x => Assert.Equal(Snp.EsikAsildi(app, x.Id), x.Metin("su_kesme_durumu") != "yok"));
        // The reminders exported to the SMS file were sent nine days ago (the demo pins its clock then).
        var gonderilen = app.Listele("bildirim_kaydi", new Kosul { ["durum"] = "dosyaya_aktarildi" });
        var dokuzGun = Tr.TarihEkle(Tr.Bugun(), -9, "day");
        Assert.NotEmpty(gonderilen);
        Assert.All(gonderilen, b => Assert.Equal((dokuzGun, dokuzGun), (Snp.Gun(b.Metin("tarih")),
            app.Bul("taksit", b.Tam("taksit_id"))!.Metin("son_bildirim_tarihi"))));
    }
}
