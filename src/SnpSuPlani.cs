using System;
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SuNobetiPro;

public static partial class Snp
{
    // ------------------------------------------------------------------
    // Su planı: denetim ve otomatik sıralama — fiziksel çakışma, kaynak debisi, puant kısıtı,
    // borç nedeniyle atlanan ortaklar.
    // ------------------------------------------------------------------

    /// <summary>Plan satırları üzerinde iş kuralı denetimi; sorun varsa ilk sorun mesajını döndürür.</summary>
    public static string? PlanDenetle(Uygulama app, Kayit kaynak, IReadOnlyList<PlanSatiri> satirlar,
        Dilimler dilim)
    {
        var planli = satirlar.Where(s => s.Planli && s.Sure > 0).ToList();
        // 1) Borçlu ortak sıraya girmez (tarife: borç nedeniyle bekletilir) — kullanıcı elle eklese de denetimde yakalanır.
        foreach (var s in satirlar.Where(s => s.Durum is "planlandi" or "sulaniyor"))
            if (SiraDisi(app, s.OrtakId))
                return $"{s.OrtakAdi} borç nedeniyle su nöbetinden çıkarıldı; satırı \"Borç nedeniyle bekletildi\" yapın.";

        // 2) Aynı hidrant + kesişen zaman = fiziksel çatışma.
        for (int i = 0; i < planli.Count; i++)
            for (int j = i + 1; j < planli.Count; j++)
            {
                var a = planli[i]; var b = planli[j];
                // Intervals are treated as half-open, so one row ending exactly when another
                // starts on the same hidrant is allowed.
                if (a.HidrantId == b.HidrantId && a.Baslangic < b.Bitis && b.Baslangic < a.Bitis)
                    return $"Plan satırları çakışıyor: {a.HidrantNo} hidrantında {KisaZaman(TarihSaatMetni(b.Baslangic))} " +
                           $"({a.OrtakAdi} / {b.OrtakAdi}).";
            }

        // 3) Puant kısıtı.
        if (kaynak.Bool("puantta_sulama_yok"))
        {
            var puant = planli.FirstOrDefault(s => PuantaGiriyor(s.Baslangic, s.Bitis, dilim));
            if (puant != null)
                return $"Bu kaynakta puant diliminde sulama yapılmaz: {puant.OrtakAdi} ({KisaZaman(TarihSaatMetni(puant.Baslangic))}).";
        }

        // 4) Eşzamanlı debi toplamı kaynak kapasitesini aşamaz (aynı anda açık hidrantlar).
        decimal debi = kaynak.Ondalik("debi_lt_sn");
        // A source debi of 0 or less turns off the capacity check altogether.
        if (debi > 0)
        {
            foreach (var s in planli)
            {
                DateTime an = s.Baslangic; // makas noktaları sadece açılış anlarındadır
                // Only opening moments are checked, because the simultaneous total can only rise
                // when a row opens. Rows are grouped by hidrant and each group counts one debi, so
                // two rows sharing a hidrant add it once.
                decimal toplam = planli.Where(x => x.Baslangic <= an && x.Bitis > an).GroupBy(x => x.HidrantId).Sum(g => g.First().Debi);
                if (toplam > debi)
                    return $"Eşzamanlı açık hidrantların toplam debisi ({Tr.SayiKisa(toplam, 1)} lt/sn) kaynak debisini ({Tr.SayiKisa(debi, 1)} lt/sn) aşıyor: {KisaZaman(TarihSaatMetni(an))}.";
            }
        }
        return null;
    }

    /// <summary>Planın başlık kaydını kaydet-öncesi denetler; kaynak debisi ve borçlu ortak kesin kuralları.</summary>
    public static Kayit PlanOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        Kayit kaynak = app.Bul("su_kaynagi", k.Tam("su_kaynagi_id")) ?? throw new Hata("Su kaynağı bulunamadı.");
        DateTime? donemBas = Cevir.Tarih(k["donem_baslangic"]), donemBit = Cevir.Tarih(k["donem_bitis"]);
        if (donemBas.HasValue && donemBit.HasValue && donemBit.Value <= donemBas.Value)
            throw new Hata("Dönem sonu, dönem başından sonra olmalı.");

        Dilimler dilim = DilimleriBul(app, Gun(k.Metin("donem_baslangic")));
        // If no rows are passed in, the stored rows of the existing plan are checked instead. A
        // new plan with no rows passes.
        var satirlar = (kalemler ?? (eski != null ? app.Kalemler("sulama_plani", eski.Id) : new List<Kayit>()))
            .Select(s => PlanSatiriOlustur(app, kaynak, s, dilim)).ToList();
        // Elle eklenen satırların hidrantı bu kaynağa ait olmak zorunda.
        foreach (var s in satirlar)
            if (s.HidrantId > 0 && app.Db.DegerTam("SELECT `su_kaynagi_id` FROM `hidrant` WHERE `id` = ?", s.HidrantId) != kaynak.Id)
                throw new Hata($"{s.HidrantNo} hidrantı bu plandaki kaynağa bağlı değil.");

        var sorun = PlanDenetle(app, kaynak, satirlar, dilim);
        if (sorun != null)
            throw new Hata(sorun);

        // DSİ tahsisi dolduysa plan yalnızca yönetici onayıyla yayınlanabilir.
        if (k.Metin("durum") == "yayinlandi" && eski?.Metin("durum") != "yayinlandi")
        {
            decimal oran = kaynak.Ondalik("tahsis_kullanim_orani");
            if (oran >= 100 && !(k.Bool("yayin_onayi") && Yonetici(app)))
                throw new Hata($"Kaynağın DSİ tahsisi doldu ({Yuzde(oran, 1)}); plan yalnızca yönetici onayıyla yayınlanabilir.");
        }
        return k;
    }

    /// <summary>Plan kaydedildikten sonra: satırlara sıra no/zaman aralığı yaz, özeti tazele.</summary>
    public static void PlanSonra(Kayit k, Uygulama app)
    {
        Kayit? kaynak = app.Bul("su_kaynagi", k.Tam("su_kaynagi_id"));
        if (kaynak == null)
            return;
        Dilimler dilim = DilimleriBul(app, Gun(k.Metin("donem_baslangic")));
        var satirlar = app.Kalemler("sulama_plani", k.Id)
            .Select(s => PlanSatiriOlustur(app, kaynak, s, dilim))
            .OrderBy(s => s.Baslangic).ThenBy(s => s.Id).ToList();

        int sira = 0;
        decimal planliSaat = 0, geceSaat = 0;
        foreach (var s in satirlar)
        {
            sira++;
            app.Db.Guncelle("sulama_plani_kalem", new Kayit
            {
                ["sira"] = sira, ["hacim_m3"] = s.Hacim, ["sure_saat"] = s.Sure, ["plan_bitis"] = TarihSaatMetni(s.Bitis),
                ["gece_saat"] = s.GeceSaat
            }, s.Id);
            // Held-back and other unplanned rows still get a sira number, but they are left out of
            // the hour totals and the night ratio.
            if (s.Planli) { planliSaat += s.Sure; geceSaat += s.GeceSaat; }
        }
        int bekleyen = satirlar.Where(s => s.Durum == "borc_nedeniyle_bekletildi").Select(s => s.OrtakId).Distinct().Count();
        app.Db.Guncelle("sulama_plani", new Kayit
        {
            ["planlanan_toplam_saat"] = Yuvarla(planliSaat, 1), ["gece_saat_toplam"] = Yuvarla(geceSaat, 1),
            ["gece_orani"] = planliSaat > 0 ? Yuvarla(geceSaat / planliSaat * 100, 1) : 0m,
            ["bekletilen_ortak_sayisi"] = bekleyen
        }, k.Id);
        // The summary columns are written straight to Db, so the cache is cleared to stop stale
        // plan totals from being shown.
        app.Motor.OnbellekTemizle();
    }

    /// <summary>Gerçekleşmiş sulaması olan plan silinemez.</summary>
    public static void PlanSilOnce(Kayit k, Uygulama app)
    {
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `sulama_plani_kalem` WHERE `sulama_plani_id` = ? AND `durum` = 'sulandi'", k.Id) > 0)
            throw new Hata("Gerçekleşmiş sulaması olan plan silinemez; durumunu \"Kapandı\" yapın.");
    }

    // ------------------------------------------------------------------
    // Otomatik sıralama
    // ------------------------------------------------------------------

    /// <summary>Dönem uygun ekili ortaklarından; fiziksel çakışma/kapasite/puant denetimlerine göre plan satırları üretir.</summary>
    public static PlanOnerisi OtomatikSirala(Uygulama app, long kaynakId, long sezonId, DateTime donemBas, DateTime donemBit, long haricPlanId = 0)
    {
        var oneri = new PlanOnerisi();
        Kayit kaynak = app.Bul("su_kaynagi", kaynakId) ?? throw new Hata("Su kaynağı bulunamadı.");
        Kayit sezon = app.Bul("sezon", sezonId) ?? throw new Hata("Sezon bulunamadı.");
        Dilimler dilim = SezonDilimleri(sezon);
        bool puantYok = kaynak.Bool("puantta_sulama_yok");
        decimal kaynakDebi = kaynak.Ondalik("debi_lt_sn");
        // When randiman is empty, 0.85 is used. An explicit 0 is kept as it is.
        decimal randiman = Cevir.NullVeyaBos(kaynak["randiman"]) ? 0.85m : kaynak.Ondalik("randiman");

        if (kaynak.Metin("durum") is "arizali" or "kapali")
            oneri.Uyarilar.Add($"Kaynak {(kaynak.Metin("durum") == "arizali" ? "arızalı" : "kapalı")}; plan uygulanamayabilir.");
        if (kaynak.Ondalik("tahsis_kullanim_orani") >= 80)
            oneri.Uyarilar.Add($"DSİ tahsis kullanımı {Yuzde(kaynak.Ondalik("tahsis_kullanim_orani"), 1)}.");

        // Bu kaynağın DİĞER planlarındaki (kapananlar hariç) kalemler — fiziksel çakışma/doygunluk.
        var diger = app.Db.Satirlar("SELECT k.* FROM `sulama_plani_kalem` k JOIN `sulama_plani` p ON p.`id` = k.`sulama_plani_id` " +
            "WHERE p.`su_kaynagi_id` = ? AND p.`id` <> ? AND p.`durum` <> 'kapandi' AND k.`durum` IN ('planlandi','sulaniyor','sulandi') " +
            "AND k.`plan_baslangic` < ? AND k.`plan_bitis` > ?",
            kaynakId, haricPlanId, TarihSaatMetni(donemBit), TarihSaatMetni(donemBas)).Select(s => PlanSatiriOlustur(app, kaynak, s, dilim)).ToList();
        // Parcels of the other plans: a parcel already planned elsewhere in the window is skipped.
        var planliParseller = diger.Select(s => s.ParselId).ToHashSet();

        // Ekili ürün beyanları; parselin son sulama tarihine göre öncelik (uzun aralık/bekleyen parsel önce).
        var beyanlar = app.Db.Satirlar("SELECT bk.`parsel_id`, bk.`urun_id`, bk.`ekili_dekar`, b.`ortak_id`, p.`hidrant_id`, p.`son_sulama_tarihi` " +
            "FROM `urun_beyan_kalem` bk JOIN `urun_beyan` b ON b.`id` = bk.`urun_beyan_id` " +
            "JOIN `parsel` p ON p.`id` = bk.`parsel_id` WHERE b.`sezon_id` = ? AND p.`su_kaynagi_id` = ? AND p.`aktif` = 1 ORDER BY bk.`id` ASC", sezonId, kaynakId);
        // Oncelik = (dönem başı - son sulama) - sulama_araligi_gun; hiç sulanmamış parselde sulama aralığı.
        var adaylar = new List<(PlanSatiri S, DateTime EnErken)>();
        foreach (Kayit b in beyanlar)
        {
            long parselId = b.Tam("parsel_id");
            if (planliParseller.Contains(parselId))
                continue; // Parsel bu dönemde başka bir planda zaten yer alıyor.

            Kayit? u = app.Bul("urun_tarife", b.Tam("urun_id"));
            if (u == null)
                continue;
            DateTime? uBas = Cevir.Tarih(u["sulama_donemi_baslangic"]), uBit = Cevir.Tarih(u["sulama_donemi_bitis"]);
            if (uBit.HasValue && uBit.Value.Date < donemBas.Date)
                continue; // ürünün sulama dönemi bu dönemden önce bitmiş
            if (uBas.HasValue && uBas.Value.Date > donemBit.Date)
                continue;

            // An interval of 0 or less is raised to 1 day, so enErken always moves at least one
            // day past the last watering.
            int aralik = Math.Max(1, (int)u.Tam("sulama_araligi_gun"));
            DateTime? son = Cevir.Tarih(b["son_sulama_tarihi"]);
            // With no last watering on record, the start defaults to the period start. The
            // product's own season start and the period start then act as lower bounds.
            DateTime enErken = (son?.Date.AddDays(aralik)) ?? donemBas;
            if (uBas.HasValue && enErken < uBas.Value)
                enErken = uBas.Value;
            if (enErken < donemBas)
                enErken = donemBas;
            if (enErken >= donemBit)
                continue;

            // For example, with an interval of 7 days, a last watering 10 days before the period
            // start gives Oncelik 3, and a last watering 5 days before gives -2. A parcel never
            // watered gets the interval itself, here 7.
            int oncelik = son == null ? aralik : (donemBas.Date - son.Value.Date).Days - aralik;

            Kayit? h = b.Bos("hidrant_id") ? null : app.Bul("hidrant", b.Tam("hidrant_id"));
            long ortakId = b.Tam("ortak_id");
            var ps = new PlanSatiri
            {
                OrtakId = ortakId, OrtakAdi = app.GorunumAdi("ortak", ortakId),
                ParselId = parselId, ParselAdi = app.GorunumAdi("parsel", parselId),
                HidrantId = h?.Id ?? 0, HidrantNo = h?.Metin("hidrant_no") ?? "",
                UrunId = u.Id, UrunAdi = u.Metin("urun_adi"), Dekar = b.Ondalik("ekili_dekar"), Oncelik = oncelik
            };

            // Hidrant denetimi yerleştirmeden önce yapılır.
            if (h == null)
                { oneri.Yerlesmeyen.Add($"{ps.ParselAdi} ({ps.OrtakAdi}): parselin hidrantı tanımlı değil."); continue; }
            if (h.Metin("durum") != "aktif")
                { oneri.Yerlesmeyen.Add($"{ps.ParselAdi}: {ps.HidrantNo} hidrantı {(h.Metin("durum") == "arizali" ? "arızalı" : "kapalı")}."); continue; }
            // The hidrant debi is capped at the source debi so that a single row can always fit
            // under the capacity check. A source debi of 0 means no cap.
            ps.Debi = kaynakDebi > 0 ? Math.Min(h.Ondalik("debi_lt_sn"), kaynakDebi) : h.Ondalik("debi_lt_sn");
            ps.Hacim = GerekliHacim(ps.Dekar, u.Ondalik("net_su_mm"), randiman);
            ps.Sure = SulamaSuresi(ps.Hacim, ps.Debi);
            if (ps.Sure <= 0)
                continue;

            // A member in overdue debt is not placed. The row is kept as held back, starts at the
            // period start, and is saved with the plan through PlanKaydet.
            if (SiraDisi(app, ortakId))
            {
                ps.Durum = "borc_nedeniyle_bekletildi";
                ps.Baslangic = donemBas;
                ps.Not = $"Vadesi geçmiş borç: {Tr.ParaBicim(VadesiGecmis(app, ortakId), "₺")}";
                oneri.Bekletilen.Add(ps);
                continue;
            }
            adaylar.Add((ps, enErken));
        }

        // Yerleştirme sırası: önceliği yüksek (sulaması en çok gecikmiş) olan önce, sonra en erken başlayabilen.
        adaylar = adaylar.OrderByDescending(a => a.S.Oncelik).ThenBy(a => a.EnErken).ThenBy(a => a.S.ParselId).ToList();
        // The placed list starts with the other plans' rows, so new rows must avoid their hidrants
        // and share the source debi with them.
        var yerlesik = new List<PlanSatiri>(diger);
        foreach (var (s, enErken) in adaylar)
        {
            DateTime? bulunan = YerBul(s, enErken, donemBit, yerlesik, dilim, puantYok, kaynakDebi);
            if (bulunan == null)
            {
                oneri.Yerlesmeyen.Add($"{s.ParselAdi} ({s.OrtakAdi}): dönem içinde uygun saat bulunamadı ({Saatlik(s.Sure)}).");
                continue;
            }
            s.Baslangic = bulunan.Value;
            s.GeceSaat = DilimAyristir(s.Baslangic, s.Bitis, dilim).Gece;
            yerlesik.Add(s);
            oneri.Satirlar.Add(s);
        }
        oneri.Satirlar.Sort((a, b) => a.Baslangic.CompareTo(b.Baslangic));
        return oneri;
    }

    /// <summary>Satır için dönem içinde hidrant, puant ve debi kısıtlarına uyan ilk başlangıç zamanını arar.</summary>
    private static DateTime? YerBul(PlanSatiri s, DateTime enErken, DateTime donemBit, List<PlanSatiri> yerlesik,
        Dilimler d, bool puantYok, decimal kaynakDebi)
    {
        double dk = SureDakika(s.Sure);
        var pencereler = new List<(DateTime Bas, DateTime Bit)>();
        // Windows are listed in order night, day, peak, each across every date, so every night
        // slot in the period is tried before any daytime slot. With puantYok set, the peak windows
        // are never generated.
        for (int t = 0; t < (puantYok ? 2 : 3); t++)
            for (DateTime tarih = enErken.Date.AddDays(-1); tarih <= donemBit.Date; tarih = tarih.AddDays(1))
            {
                pencereler.Add(t switch
                {
                    0 => (tarih + d.Gece, tarih.AddDays(1) + d.Gunduz),
                    1 => (tarih + d.Gunduz, tarih + d.Puant),
                    _ => (tarih + d.Puant, tarih + d.Gece),
                });
            }

        foreach (var (pencereBas, pencereBit) in pencereler)
        {
            if (pencereBit <= enErken || pencereBas >= donemBit)
                continue;
            // Candidate starts are the window opening plus every placed end that falls inside the
            // window. A free slot that fits can only open at one of these points, so no other
            // moment needs checking.
            var adaylar = new SortedSet<DateTime> { pencereBas };
            foreach (PlanSatiri o in yerlesik)
                if (o.Bitis >= pencereBas && o.Bitis < pencereBit)
                    adaylar.Add(o.Bitis);

            foreach (var raw in adaylar)
            {
                // Rounding to the minute can push bas past the window's end, and the check below catches
                // that. Starts earlier than enErken are pulled forward to it.
                DateTime bas = DakikayaYuvarla(raw < enErken ? enErken : raw);
                if (bas >= pencereBit)
                    continue;
                DateTime bit = bas.AddMinutes(dk);
                if (bit > donemBit)
                    continue;
                // The whole run must stay clear of peak, not only its start. A run that begins at
                // night may still spill into a later peak.
                if (puantYok && DilimAyristir(bas, bit, d).Puant > 0)
                    continue;
                if (yerlesik.Any(y => y.HidrantId == s.HidrantId && y.Baslangic < bit && bas < y.Bitis))
                    continue;
                if (kaynakDebi > 0 && !DebiUygun(s, bas, bit, yerlesik, kaynakDebi))
                    continue;
                return bas;
            }
        }
        return null;
    }

    /// <summary>Aday (hidrant, zaman) parçası için eşzamanlı debi toplamı kaynak debisini geçmemeli (makas noktalarına göre).</summary>
    private static bool DebiUygun(PlanSatiri s, DateTime bas, DateTime bit, List<PlanSatiri> yerlesik, decimal kaynakDebi)
    {
        var noktalar = new List<DateTime> { bas };
        noktalar.AddRange(yerlesik.Where(y => y.Baslangic > bas && y.Baslangic < bit).Select(y => y.Baslangic));
        foreach (DateTime an in noktalar)
            if (yerlesik.Where(y => y.Baslangic <= an && y.Bitis > an).Sum(y => y.Debi) + s.Debi > kaynakDebi)
                return false;
        return true;
    }

    /// <summary>Öneriyi (yerleşen ve bekletilen satırlar) plan kaydı olarak yazar; yeni plan taslak durumunda açılır.</summary>
    public static long PlanKaydet(Uygulama app, long kaynakId, long sezonId, DateTime donemBas, DateTime donemBit, PlanOnerisi oneri, long planId = 0, string? not = null)
    {
        // Held-back rows are merged in and numbered by start time from 1. The final order is fixed
        // later by PlanSonra.
        var kalemler = oneri.Satirlar.Concat(oneri.Bekletilen).OrderBy(s => s.Baslangic).Select((s, i) => s.KalemKaydi(i + 1)).ToList();
        var pk = new Kayit { ["su_kaynagi_id"] = kaynakId, ["sezon_id"] = sezonId, ["donem_baslangic"] = TarihSaatMetni(donemBas), ["donem_bitis"] = TarihSaatMetni(donemBit) };
        // Only a new plan is forced into taslak. When updating, the stored durum is left as it is.
        if (planId == 0) pk["durum"] = "taslak";
        if (not != null) pk["not"] = not;
        return app.Kaydet("sulama_plani", pk, planId == 0 ? null : planId, kalemler);
    }

    // --- Ortak yardımcılar ---

    private static TimeSpan SaatCoz(object? s, TimeSpan varsayilan)
    {
        string m = Cevir.Metin(s);
        // A four-character value such as "6:00" gets a leading zero so it parses as 06:00. Text
        // shorter than 4 characters, or text that will not parse, falls back to the default.
        if (m.Length >= 4 && TimeSpan.TryParse(m.Length == 4 ? "0" + m : m, Inv, out TimeSpan t))
            return t;
        return varsayilan;
    }

    /// <summary>Sezonda tanımlı gündüz/puant/gece başlangıç saatlerinden zaman dilimlerini okur; sezon yoksa varsayılan dilimler.</summary>
    public static Dilimler SezonDilimleri(Kayit? sezon)
    {
        if (sezon == null)
            return Dilimler.Varsayilan;
        return new Dilimler(SaatCoz(sezon["gunduz_baslangic"], Dilimler.Varsayilan.Gunduz),
            SaatCoz(sezon["puant_baslangic"], Dilimler.Varsayilan.Puant), SaatCoz(sezon["gece_baslangic"], Dilimler.Varsayilan.Gece));
    }

    /// <summary>Verilen tarihin sezonundan zaman dilimlerini bulur.</summary>
    public static Dilimler DilimleriBul(Uygulama app, string tarih) => SezonDilimleri(SezonBul(app, tarih));

    /// <summary>[baş,son) aralığındaki saatleri puant/gündüz/gece dilimlerine böler.</summary>
    public static DilimSaati DilimAyristir(DateTime bas, DateTime bit, Dilimler d)
    {
        if (bit <= bas)
            return new DilimSaati(0, 0, 0);
        double gunduz = 0, puant = 0, gece = 0;
        // Starting a day early catches the night slice that began the previous evening. Gündüz runs
        // from Gunduz to Puant and puant from Puant to Gece, following the field order of Dilimler.
        for (DateTime gun = bas.Date.AddDays(-1); gun <= bit.Date; gun = gun.AddDays(1))
        {
            gunduz += Kesisim(bas, bit, gun + d.Gunduz, gun + d.Puant);
            puant += Kesisim(bas, bit, gun + d.Puant, gun + d.Gece);
            gece += Kesisim(bas, bit, gun + d.Gece, gun.AddDays(1) + d.Gunduz);
        }
        decimal toplam = Yuvarla((decimal)(bit - bas).TotalHours, 2);
        decimal g = Yuvarla((decimal)gunduz, 2), p = Yuvarla((decimal)puant, 2), e = Yuvarla((decimal)gece, 2);
        // Yuvarlama farkı en büyük dilime eklenir; dilimlerin toplamı süreye eşit kalır.
        decimal fark = toplam - (g + p + e);
        if (fark != 0)
        {
            // The rounding remainder goes to the largest slice, and gündüz wins ties. For example,
            // three slices of 0.33 against a total of 1.00 gives gündüz 0.34.
            if (g >= p && g >= e) g += fark; else if (e >= p) e += fark; else p += fark;
        }
        return new DilimSaati(g, p, e);
    }

    private static double Kesisim(DateTime a1, DateTime a2, DateTime b1, DateTime b2)
    {
        DateTime s = a1 > b1 ? a1 : b1, e = a2 < b2 ? a2 : b2;
        return e > s ? (e - s).TotalHours : 0;
    }

    /// <summary>Aralık puant dilimine giriyor mu?</summary>
    public static bool PuantaGiriyor(DateTime bas, DateTime bit, Dilimler d) => DilimAyristir(bas, bit, d).Puant > 0;

    /// <summary>SMS şablonu: {ad_soyad_unvan} {parsel} {hidrant} {baslangic} {bitis} {firma}.</summary>
    public static string SiraMesaji(Uygulama app, PlanSatiri s)
    {
        string m = app.SektorAyarMetin("sms_sablon_sira",
            "Sayın {ad_soyad_unvan}, su sıranız {baslangic} - {bitis} arasında {hidrant} hidrantındadır. {firma}");
        // If the member's name query returns null, the name shown on the plan row is used.
        string adSoyad = app.Db.DegerMetin("SELECT `ad_soyad_unvan` FROM `ortak` WHERE `id` = ?", s.OrtakId) ?? s.OrtakAdi;
        return m.Replace("{ad_soyad_unvan}", adSoyad).Replace("{parsel}", s.ParselAdi).Replace("{hidrant}", s.HidrantNo)
            .Replace("{baslangic}", s.Baslangic.ToString("dd.MM.yyyy HH:mm", Inv)).Replace("{bitis}", s.Bitis.ToString("HH:mm", Inv))
            .Replace("{firma}", app.Firma.Ad);
    }
}
