/*
 * Builds the touch-screen field entry page for a single water source. It lists the sources the
 * user may see, picks one from the page parameter and shows that source's irrigation plan items
 * for the current day as cards. With write permission, a card can start an item, which records the
 * start time and meter reading, or finish it, which creates an irrigation record. The page can
 * also send the next waiting partner a WhatsApp notice and log it, and it offers a form for
 * unplanned or illegal irrigation. After each successful save the code announces the change and
 * refreshes the page through the page context, so every card is rebuilt from fresh data.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace SuNobetiPro
{
    /// <summary>Saha ekranı: dokunmatik, büyük düğme, az alan, toplu iş yok.</summary>
    public static class SahaGirisSayfasi
    {
        public static object Ciz(Uygulama app, SayfaBaglami b)
        {
            // When Snp.Bekci is true, only sources whose sorumlu_bekci matches ":kullanici" are
            // listed. Otherwise every source whose durum is not "kapali" is listed. Sorting by
            // kaynak_kodu fixes the order of the segment buttons.
            var kaynaklar = app.Listele("su_kaynagi", Snp.Bekci(app) ? new Kosul { ["sorumlu_bekci"] = ":kullanici" }
                                                                   : new Kosul { ["durum !="] = "kapali" }, "kaynak_kodu ASC");
            if (kaynaklar.Count == 0)
                return Ui.Bos(Snp.Bekci(app)
                    ? "Size atanmış su kaynağı yok. Teknik sorumludan kaynak ataması isteyin."
                    : "Su kaynağı tanımlanmadı.", "damla");

            // A missing or non-numeric "kaynak" parameter gives 0. Any id that is not in the
            // filtered list falls back to the first listed source, so the page never shows a
            // source outside the user's list.
            long kaynakId = Cevir.SayisalMi(b.Al("kaynak") ?? "") ? Cevir.Tam(b.Al("kaynak")) : 0;
            var kaynak = kaynaklar.FirstOrDefault(k => k.Id == kaynakId) ?? kaynaklar[0];

            // This one permission decides whether the start and finish controls and the
            // unplanned-entry form are drawn.
            bool yaz = app.Kimlik.Izin("sulama_kaydi", "yaz");

            // Each tuple holds a label, a selected flag and an action that stores the chosen id in
            // the "kaynak" parameter and redraws the page.
            var sec = Ui.Segment(kaynaklar.Select(k => (k.Metin("kaynak_kodu") + " " + k.Metin("ad"), k.Id == kaynak.Id,
                (System.Action)(() => b.Parametre("kaynak", k.Id).Yenile()))));

            var govde = Ui.Dikey(16, Ui.YatayKaydirici(sec));
            // A source that is not "aktif" only gets a warning; its data is still shown and can
            // still be edited.
            if (kaynak.Metin("durum") != "aktif")
                govde.Children.Add(Ui.Uyari("Kaynak " + app.Goster("su_kaynagi", "durum", kaynak["durum"]).ToLowerInvariant() + " durumda."));

            string bugun = Tr.Bugun();
            // Items are included when they overlap the span from the start of today to 06:00
            // tomorrow, and only from plans that are "onayli" or "yayinlandi". For example, a
            // night turn from 22:00 to 04:00 is included, but a turn starting at 07:00 tomorrow is
            // not.
            var satirlar = app.Db.Satirlar("SELECT k.* FROM `sulama_plani_kalem` k JOIN `sulama_plani` p ON p.`id` = k.`sulama_plani_id` WHERE p.`su_kaynagi_id` = ? AND p.`durum` IN ('onayli','yayinlandi') AND k.`plan_baslangic` < ? AND k.`plan_bitis` >= ? ORDER BY k.`plan_baslangic` ASC",
                kaynak.Id, Tr.TarihEkle(bugun, 1, "day") + " 06:00:00", bugun);

            var kartlar = new List<UIElement>();
            Kayit siradaki = null;
            foreach (var s in satirlar)
            {
                // Because rows are sorted by planned start, this keeps the earliest item that is
                // still "planlandi" and has no actual start time.
                if (siradaki == null && s.Metin("durum") == "planlandi" && s.Bos("fiili_baslangic")) siradaki = s;
                kartlar.Add(SatirKarti(app, b, s, yaz));
            }

            if (kartlar.Count == 0)
                govde.Children.Add(Ui.Kart(Ui.Bos("Bugün bu kaynakta yayınlanmış su nöbeti yok.", "takvim")));
            else
                govde.Children.Add(Ui.Izgara(kartlar, 2, 16, 360));

            // The notification card appears only when the partner's phone number passes
            // Snp.CepTelefonu; otherwise no card is shown.
            if (siradaki != null)
            {
                string tel = app.Db.DegerMetin("SELECT `telefon` FROM `ortak` WHERE `id` = ?", siradaki.Tam("ortak_id"));
                string siradakiAdi = app.GorunumAdi("ortak", siradaki.Tam("ortak_id"));
                if (Snp.CepTelefonu(tel))
                    govde.Children.Add(Ui.Kart(Ui.Yatay(12,
                        Ui.Yazi("Sıradaki: " + siradakiAdi + " · " + Snp.KisaZaman(siradaki.Metin("plan_baslangic")), false, 13, true),
                        Ui.Buton("\"Sıran geldi\" gönder", "basari", "whatsapp", () =>
                        {
                            // The partner's full name is read again from the database when the
                            // button is clicked, not when the page is drawn.
                            string mesaj = "Sayın " + app.Db.DegerMetin("SELECT `ad_soyad_unvan` FROM `ortak` WHERE `id` = ?",
                                               siradaki.Tam("ortak_id")) +
                                           ", " + app.GorunumAdi("hidrant", siradaki.Tam("hidrant_id")) +
                                           " hidrantında su sıranız geldi. " + app.Firma.Ad;
                            Ileti.Baglanti(Snp.WhatsAppAdresi(tel, mesaj));
                            // The log entry's status only records that the WhatsApp link was
                            // opened, not that the message was delivered. The silent save option
                            // is used, and KayitIslemleri.Dene handles any failure.
                            KayitIslemleri.Dene(app, () => app.Kaydet("bildirim_kaydi",
                                new Kayit { ["kanal"] = "whatsapp", ["tur"] = "sira", ["ortak_id"] = siradaki.Tam("ortak_id"),
                                    ["telefon"] = tel, ["plan_kalem_id"] = siradaki.Id, ["mesaj"] = mesaj, ["durum"] = "whatsapp_acildi" },
                                null, null, KaydetSecenek.SessizSecenek));
                        })), "Sıra bildirimi"));
            }

            if (yaz) govde.Children.Add(PlanDisiFormu(app, b, kaynak));

            var sezon = Snp.AktifSezon(app);
            var cikti = new SayfaIcerigi(govde) { AltBaslik = kaynak.Metin("kaynak_kodu") + " · " + Tr.TarihUzun(bugun) };
            if (app.Kimlik.Izin("tutanak", "yaz"))
                cikti.Aksiyonlar.Add(Ui.Buton("Kaçak tutanağı", "tehlike", "kalkan", () =>
                {
                    // The new report starts with the source, the active season and the current
                    // time filled in. When no season is active, sezon_id is null.
                    var yeni = Gezgin.YeniKayit("tutanak", new
                    {
                        tur = "kacak_sulama", su_kaynagi_id = kaynak.Id,
                        sezon_id = sezon?.Id, tarih_saat = Tr.Simdi(),
                    });
                    if (yeni != null) KayitIslemleri.Duyur("tutanak", 0);
                }));
            return cikti;
        }

        // ------------------------------------------------------------------ Satır kartı

        static UIElement SatirKarti(Uygulama app, SayfaBaglami b, Kayit s, bool yaz)
        {
            string d = s.Metin("durum");
            // An item counts as running once an actual start time exists and its status is still
            // "planlandi" or "sulaniyor". The badge then shows "sulaniyor" even if the stored
            // status is still "planlandi".
            bool suluyor = !s.Bos("fiili_baslangic") && (d == "planlandi" || d == "sulaniyor");
            var yigin = new List<UIElement>
            {
                Ui.Yatay(8, Ui.Yazi(app.GorunumAdi("ortak", s.Tam("ortak_id")), false, 15, true),
                    Ui.SecimRozeti(app, "sulama_plani_kalem", "durum", suluyor ? "sulaniyor" : d)),
                Ui.TanimListesi(
                    ("Parsel", app.GorunumAdi("parsel", s.Tam("parsel_id"))),
                    ("Hidrant", app.GorunumAdi("hidrant", s.Tam("hidrant_id"))),
                    ("Planlanan", Snp.SaatKismi(s.Metin("plan_baslangic")) + " – " + Snp.SaatKismi(s.Metin("plan_bitis"))),
                    ("Süre", Snp.Saatlik(s.Ondalik("sure_saat")))),
            };

            // This branch is checked first, so an item held back for debt gets no buttons, even
            // for a user with write permission.
            if (d == "borc_nedeniyle_bekletildi")
                yigin.Add(Ui.Uyari("Sıraya alınmaz (yönetim kararı).", "hata"));
            else if (yaz && d == "planlandi" && !suluyor)
            {
                // The field is prefilled with the hydrant's last closing meter reading and shows
                // one decimal place.
                var sayac = Ui.Sayi("Sayaç ilk (m³)", OncekiSayac(app, s.Tam("hidrant_id")), 1);
                yigin.Add(sayac);
                yigin.Add(BuyukDugme("Başlat", "ana", "giris", () =>
                {
                    // KayitIslemleri.Dene returns true only when the block completes; only then is
                    // the change announced and the page refreshed.
                    if (KayitIslemleri.Dene(app, () =>
                    {
                        // The item is marked started in place. The engine cache is cleared
                        // afterwards so later reads do not see the old status.
                        app.Db.Guncelle("sulama_plani_kalem", new Kayit
                        {
                            ["fiili_baslangic"] = Tr.Simdi(), ["sayac_baslangic"] = sayac.Deger,
                            ["durum"] = "sulaniyor",
                        }, s.Id);
                        app.Motor.OnbellekTemizle();
                    })) { KayitIslemleri.Duyur("sulama_plani", 0); b.Yenile(); }
                }));
            }
            else if (yaz && suluyor)
            {
                yigin.Add(Ui.Yazi("Başladı: " + Tr.TarihSaatBicim(s.Metin("fiili_baslangic")) +
                    (s.Bos("sayac_baslangic") ? "" : " · sayaç " + Tr.SayiBicim(s.Ondalik("sayac_baslangic"), 1)), true, 13, false, true));
                var sayac = Ui.Sayi("Sayaç son (m³)");
                yigin.Add(sayac);
                yigin.Add(BuyukDugme("Bitir", "basari", "onay", () =>
                {
                    // This is set inside the lambda so the new record id can be passed to Duyur
                    // after a successful save.
                    long kayit = 0;
                    if (KayitIslemleri.Dene(app, () =>
                    {
                        // Finishing creates a separate sulama_kaydi linked by plan_kalem_id; the
                        // plan item row itself is not changed here. urun_id and sayac_ilk are
                        // stored as null when they are empty on the item.
                        kayit = app.Kaydet("sulama_kaydi", new Kayit
                        {
                            ["hidrant_id"] = s.Tam("hidrant_id"), ["ortak_id"] = s.Tam("ortak_id"),
                            ["parsel_id"] = s.Tam("parsel_id"),
                            ["urun_id"] = s.Bos("urun_id") ? null : (object)s.Tam("urun_id"),
                            ["plan_kalem_id"] = s.Id,
                            ["baslangic"] = s.Metin("fiili_baslangic"), ["bitis"] = Tr.Simdi(),
                            ["sayac_ilk"] = s.Bos("sayac_baslangic") ? null : (object)s.Ondalik("sayac_baslangic"),
                            ["sayac_son"] = sayac.Deger,
                            ["veri_kaynagi"] = "saha_girisi", ["tur"] = "planli",
                        });
                    }))
                    {
                        KayitIslemleri.Duyur("sulama_kaydi", kayit);
                        Gezgin.Bildir("basari", "Sulama kaydı oluşturuldu.");
                        b.Yenile();
                    }
                }));
            }
            else if (d == "sulandi" && !s.Bos("sulama_kaydi_id"))
            {
                var k = app.Bul("sulama_kaydi", s.Tam("sulama_kaydi_id"));
                if (k != null)
                {
                    yigin.Add(Ui.Yazi("Gerçekleşen: " + Snp.SaatKismi(k.Metin("baslangic")) + " – " + Snp.SaatKismi(k.Metin("bitis")) +
                        " · " + Snp.M3(k.Ondalik("m3")), true, 13, false, true));
                    if (k.Bool("sayac_supheli"))
                        yigin.Add(Ui.Rozet("Şüpheli sayaç", "kirmizi", true));
                }
            }

            return Ui.Kart(Ui.Dikey(10, yigin.ToArray()));
        }

        // ------------------------------------------------------------------ Plan dışı / kaçak

        /// <summary>Hidrantta bir önceki kapanışın sayaç son değeri.</summary>
        static decimal? OncekiSayac(Uygulama app, long hidrantId)
        {
            // This takes the newest record for the hydrant, by bitis, that has a closing reading.
            // It returns null when there is none, which leaves the field empty.
            var v = app.Db.Deger("SELECT `sayac_son` FROM `sulama_kaydi` WHERE `hidrant_id` = ? AND `sayac_son` IS NOT NULL ORDER BY `bitis` DESC LIMIT 1", hidrantId);
            return v == null ? (decimal?)null : Cevir.Ondalik(v);
        }

        static Button BuyukDugme(string etiket, string tur, string simge, System.Action tikla)
        {
            var b = Ui.Buton(etiket, tur, simge, tikla);
            // A minimum height of 48 and a full-width stretch make the button easy to hit on a
            // touch screen.
            b.MinHeight = 48; b.FontSize = 16; b.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            return b;
        }

        static UIElement PlanDisiFormu(Uygulama app, SayfaBaglami b, Kayit kaynak)
        {
            // Only active hydrants and active parcels of the selected source are offered.
            var hidrantlar = app.Listele("hidrant", new Kosul { ["su_kaynagi_id"] = kaynak.Id, ["durum"] = "aktif" }, "hidrant_no ASC");
            var parseller = app.Listele("parsel", new Kosul { ["su_kaynagi_id"] = kaynak.Id, ["aktif"] = 1 }, "parsel_kodu ASC");

            var parsel = Ui.AramaliSecim("Parsel (ortak parselden gelir)", parseller.Select(p =>
                new SecimOgesi(p.Id.ToString(Snp.Inv), app.GorunumAdi("parsel", p) + " · " + app.GorunumAdi("ortak", p.Tam("isleten_id")))),
                null, "Aramak için yazın…");
            var hidrant = Ui.Secim("Hidrant", hidrantlar.Select(h =>
                new SecimOgesi(h.Id.ToString(Snp.Inv), h.Metin("hidrant_no") + " · " + Tr.SayiKisa(h.Ondalik("debi_lt_sn"), 1) + " lt/sn")),
                null, "Parselin hidrantı");
            var tur = Ui.Secim("Tür", new[] { new SecimOgesi("plan_disi", "Plan dışı"), new SecimOgesi("kacak", "Kaçak") }, "plan_disi", "Seçiniz…");
            // The default start is two hours before now, rounded down to the whole hour. For
            // example, at 14:37 the start is 12:00 and the end is 14:37.
            var bas = Ui.Metin("Başlangıç", Saat.Simdi.AddHours(-2).ToString("dd.MM.yyyy HH:00", Snp.Inv));
            var bit = Ui.Metin("Bitiş", Saat.Simdi.ToString("dd.MM.yyyy HH:mm", Snp.Inv));
            var ilk = Ui.Sayi("Sayaç ilk");
            var son = Ui.Sayi("Sayaç son");

            var kaydet = Ui.Buton("Plan dışı kaydı ekle", "ana", "ekle", () =>
            {
                // A parcel is required; an empty hydrant choice is stored as null. Dates and
                // readings are passed exactly as entered, so converting them is left to Kaydet.
                if (string.IsNullOrEmpty(parsel.SeciliDeger)) { Gezgin.Bildir("uyari", "Parsel seçin."); return; }
                long id = 0;
                if (KayitIslemleri.Dene(app, () => id = app.Kaydet("sulama_kaydi", new Kayit
                {
                    ["parsel_id"] = parsel.SeciliDeger,
                    ["hidrant_id"] = string.IsNullOrEmpty(hidrant.SeciliDeger) ? null : hidrant.SeciliDeger,
                    ["su_kaynagi_id"] = kaynak.Id, ["baslangic"] = bas.Deger, ["bitis"] = bit.Deger,
                    ["sayac_ilk"] = ilk.Deger, ["sayac_son"] = son.Deger,
                    ["tur"] = tur.SeciliDeger, ["veri_kaynagi"] = "saha_girisi",
                })))
                { KayitIslemleri.Duyur("sulama_kaydi", id); Gezgin.Bildir("basari", "Sulama kaydı eklendi."); b.Yenile(); }
            });

            return Ui.Kart(Ui.Dikey(12,
                Ui.Form((parsel, AlanGenisligi.Tam), (hidrant, AlanGenisligi.Yarim), (tur, AlanGenisligi.Yarim),
                    (bas, AlanGenisligi.Yarim), (bit, AlanGenisligi.Yarim), (ilk, AlanGenisligi.Yarim), (son, AlanGenisligi.Yarim)),
                kaydet), "Plan dışı sulama", null, "Gündüz, puant ve gece saatleri kayıtta kendiliğinden ayrıştırılır.");
        }
    }
}
