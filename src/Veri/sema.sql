-- ortak: members and water users
CREATE TABLE IF NOT EXISTS ortak (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    ortak_no TEXT,
    uyelik_turu TEXT DEFAULT 'ortak',
    kisi_turu TEXT,
    ad_soyad_unvan TEXT,
    tckn TEXT,
    vkn TEXT,
    baba_adi TEXT,
    telefon TEXT,
    koy_mahalle TEXT,
    adres TEXT,
    iban TEXT,
    cks_no TEXT,
    kart_no TEXT,
    giris_tarihi TEXT,
    giris_karar_no TEXT,
    taahhut_sermaye REAL,
    odenen_sermaye REAL,
    durum TEXT,
    sms_bilgilendirme INTEGER,
    kvkk_aydinlatma_tarihi TEXT,
    cikis_tarihi TEXT,
    cikis_karar_no TEXT,
    mirasci_temsilci TEXT,
    su_kesme_durumu TEXT DEFAULT 'yok',
    istisna_gerekcesi TEXT,
    istisna_karar_no TEXT,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- parsel: land parcels
CREATE TABLE IF NOT EXISTS parsel (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    parsel_kodu TEXT,
    malik_id INTEGER,
    isleten_id INTEGER,
    onceki_isleten_id INTEGER,
    isleten_degisim_tarihi TEXT,
    mulkiyet TEXT,
    il TEXT,
    ilce TEXT,
    mahalle_koy TEXT,
    ada TEXT,
    parsel_no TEXT,
    mevkii TEXT,
    tapu_alani_m2 REAL,
    hisse_orani REAL,
    sulanabilir_alan_dekar REAL,
    su_kaynagi_id INTEGER,
    hidrant_id INTEGER,
    kanal_kolu TEXT,
    sulama_yontemi TEXT,
    koordinat TEXT,
    cks_kayitli INTEGER,
    kira_bitis TEXT,
    aktif INTEGER DEFAULT 1,
    son_sulama_tarihi TEXT,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- su_kaynagi: water sources (wells, pumping stations)
CREATE TABLE IF NOT EXISTS su_kaynagi (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    kaynak_kodu TEXT,
    ad TEXT,
    tur TEXT,
    durum TEXT,
    dsi_belge_turu TEXT,
    dsi_belge_no TEXT,
    belge_tarihi TEXT,
    tahsis_m3_yil REAL,
    debi_lt_sn REAL,
    derinlik_m REAL,
    dinamik_seviye_m REAL,
    ek_basinc_m REAL,
    pompa_marka_model TEXT,
    pompa_gucu_kw REAL,
    pompa_verimi REAL,
    elektrik_abone_no TEXT,
    tesisat_no TEXT,
    dagitim_sirketi TEXT,
    tarife_turu TEXT,
    puantta_sulama_yok INTEGER DEFAULT 0,
    ana_sayac_no TEXT,
    sayac_tipi TEXT,
    sayac_carpani REAL,
    sayac_muayene_tarihi TEXT,
    sigorta_bitis TEXT,
    son_bakim_tarihi TEXT,
    sonraki_bakim_tarihi TEXT,
    randiman REAL,
    sorumlu_bekci INTEGER,
    yil_kullanim_m3 REAL,
    tahsis_kullanim_orani REAL,
    tahsis_uyari_tarihi TEXT,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- hidrant: field outlets of a source
CREATE TABLE IF NOT EXISTS hidrant (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    hidrant_no TEXT,
    su_kaynagi_id INTEGER,
    kanal_kolu TEXT,
    debi_lt_sn REAL,
    sayac_no TEXT,
    kart_okuyuculu INTEGER,
    mahalle_koy TEXT,
    durum TEXT,
    `not` TEXT,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- sezon: irrigation seasons and their tariff settings
CREATE TABLE IF NOT EXISTS sezon (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    sezon_kodu TEXT,
    baslangic TEXT,
    bitis TEXT,
    beyan_son_tarihi TEXT,
    gec_beyan_artis REAL,
    ucretlendirme_modeli TEXT,
    elektrik_paylasim_anahtari TEXT,
    kayip_dagitimi TEXT,
    sabit_aidat REAL,
    dekar_basi_altyapi REAL,
    yonetim_gider_orani REAL,
    kacak_ceza_katsayisi REAL,
    taksit_sayisi INTEGER,
    ilk_vade TEXT,
    taksit_araligi_ay INTEGER,
    gecikme_aylik_oran REAL,
    mahsup_onceligi TEXT,
    su_kesme_esik_tutar REAL,
    su_kesme_esik_gun INTEGER,
    gunduz_baslangic TEXT,
    puant_baslangic TEXT,
    gece_baslangic TEXT,
    genel_kurul_karar_no TEXT,
    karar_tarihi TEXT,
    durum TEXT,
    `not` TEXT,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- urun_tarife: crop tariffs of a season
CREATE TABLE IF NOT EXISTS urun_tarife (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    sezon_id INTEGER,
    urun_adi TEXT,
    urun_grubu TEXT,
    ikinci_urun_mu INTEGER DEFAULT 0,
    su_katsayisi REAL,
    net_su_mm REAL,
    sulama_araligi_gun INTEGER,
    tahmini_sulama_sayisi INTEGER,
    sulama_donemi_baslangic TEXT,
    sulama_donemi_bitis TEXT,
    dekar_ucreti REAL,
    saat_ucreti REAL,
    m3_ucreti REAL,
    damla_yagmurlama_indirim REAL,
    aktif INTEGER DEFAULT 1,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- urun_beyan: crop declarations
CREATE TABLE IF NOT EXISTS urun_beyan (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    beyan_no TEXT,
    sezon_id INTEGER,
    ortak_id INTEGER,
    beyan_tarihi TEXT,
    beyan_sekli TEXT,
    kontrol_durumu TEXT DEFAULT 'beyan',
    kontrol_tarihi TEXT,
    kontrol_eden INTEGER,
    gec_beyan INTEGER DEFAULT 0,
    tahmini_ucret REAL,
    toplam_dekar REAL,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- urun_beyan_kalem: lines of a declaration
CREATE TABLE IF NOT EXISTS urun_beyan_kalem (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    urun_beyan_id INTEGER,
    parsel_id INTEGER,
    urun_id INTEGER,
    ekili_dekar REAL,
    tespit_dekar REAL,
    tespit_urun_id INTEGER,
    sulama_yontemi TEXT,
    ucretlenen_dekar REAL,
    birim_ucret REAL,
    indirim_orani REAL,
    yontem_katsayisi REAL,
    gec_carpan REAL,
    satir_tutar REAL,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- sulama_plani: water-turn plans
CREATE TABLE IF NOT EXISTS sulama_plani (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    plan_no TEXT,
    su_kaynagi_id INTEGER,
    sezon_id INTEGER,
    donem_baslangic TEXT,
    donem_bitis TEXT,
    durum TEXT DEFAULT 'taslak',
    yayin_onayi INTEGER DEFAULT 0,
    `not` TEXT,
    planlanan_toplam_saat REAL,
    gece_saat_toplam REAL,
    gece_orani REAL,
    bekletilen_ortak_sayisi INTEGER,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- sulama_plani_kalem: planned turns of a plan
CREATE TABLE IF NOT EXISTS sulama_plani_kalem (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    sulama_plani_id INTEGER,
    sira INTEGER,
    ortak_id INTEGER,
    parsel_id INTEGER,
    hidrant_id INTEGER,
    urun_id INTEGER,
    dekar REAL,
    hacim_m3 REAL,
    sure_saat REAL,
    plan_baslangic TEXT,
    plan_bitis TEXT,
    gece_saat REAL,
    durum TEXT DEFAULT 'planlandi',
    `not` TEXT,
    sulama_kaydi_id INTEGER,
    fiili_baslangic TEXT,
    sayac_baslangic REAL,
    bildirim_gonderildi INTEGER DEFAULT 0,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- sulama_kaydi: irrigation records
CREATE TABLE IF NOT EXISTS sulama_kaydi (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    kayit_no TEXT,
    hidrant_id INTEGER,
    ortak_id INTEGER,
    parsel_id INTEGER,
    su_kaynagi_id INTEGER,
    urun_id INTEGER,
    plan_kalem_id INTEGER,
    baslangic TEXT,
    bitis TEXT,
    sure_saat REAL,
    gunduz_saat REAL,
    puant_saat REAL,
    gece_saat REAL,
    sayac_ilk REAL,
    sayac_son REAL,
    m3 REAL,
    kwh REAL,
    sayac_supheli INTEGER DEFAULT 0,
    tur TEXT,
    veri_kaynagi TEXT,
    giren INTEGER,
    `not` TEXT,
    kart_no TEXT,
    hidrant_sayac_no TEXT,
    elektrik_fatura_id INTEGER,
    tahakkuk_edildi INTEGER DEFAULT 0,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- elektrik_fatura: electricity bills of the sources
CREATE TABLE IF NOT EXISTS elektrik_fatura (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    fatura_no TEXT,
    su_kaynagi_id INTEGER,
    abone_no TEXT,
    giris_tarihi TEXT,
    donem_baslangic TEXT,
    donem_bitis TEXT,
    tarife_turu TEXT,
    kwh_t1_gunduz REAL,
    kwh_t2_puant REAL,
    kwh_t3_gece REAL,
    kwh_toplam REAL,
    birim_t1 REAL,
    birim_t2 REAL,
    birim_t3 REAL,
    enerji_bedeli REAL,
    dagitim_bedeli REAL,
    vergi_fon REAL,
    reaktif_bedel REAL,
    kdv REAL,
    toplam_tutar REAL,
    son_odeme_tarihi TEXT,
    odeme_durumu TEXT DEFAULT 'odenmedi',
    odeme_tarihi TEXT,
    ana_sayac_m3 REAL,
    ek_bedel_orani REAL,
    kayip_orani REAL,
    gercek_kwh_m3 REAL,
    paylastirma_durumu TEXT DEFAULT 'bekliyor',
    paylastirma_anahtari TEXT,
    paylastirma_tarihi TEXT,
    kooperatif_gideri REAL,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- tahakkuk: accruals charged to members
CREATE TABLE IF NOT EXISTS tahakkuk (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    tahakkuk_no TEXT,
    sezon_id INTEGER,
    ortak_id INTEGER,
    tur TEXT,
    tarih TEXT,
    durum TEXT,
    taksit_sayisi INTEGER,
    aciklama TEXT,
    iptal_nedeni TEXT,
    kaynak_beyan_id INTEGER,
    kaynak_fatura_id INTEGER,
    kaynak_tutanak_id INTEGER,
    kaynak_gider_id INTEGER,
    sulama_kayitlari TEXT,
    malik_bilgisi TEXT,
    toplam REAL,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- tahakkuk_kalem: lines of an accrual
CREATE TABLE IF NOT EXISTS tahakkuk_kalem (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    tahakkuk_id INTEGER,
    aciklama TEXT,
    parsel_id INTEGER,
    urun_id INTEGER,
    miktar REAL,
    birim TEXT,
    birim_fiyat REAL,
    katsayi REAL,
    tutar REAL,
    taksit_id INTEGER,
    donem_baslangic TEXT,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- taksit: instalments of a finalised accrual
CREATE TABLE IF NOT EXISTS taksit (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    tahakkuk_id INTEGER,
    ortak_id INTEGER,
    sezon_id INTEGER,
    tur TEXT,
    taksit_no INTEGER,
    vade_tarihi TEXT,
    tutar REAL,
    odenen REAL,
    kalan REAL,
    durum TEXT,
    gecikme_tahakkuk_tarihi TEXT,
    son_bildirim_tarihi TEXT,
    ihtar_tarihi TEXT,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- tahsilat: receipts
CREATE TABLE IF NOT EXISTS tahsilat (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    makbuz_no TEXT,
    tarih TEXT,
    ortak_id INTEGER,
    tutar REAL,
    odeme_sekli TEXT,
    tahsil_eden INTEGER,
    dekont_no TEXT,
    banka_hesabi TEXT,
    banka_hareket_id INTEGER,
    aciklama TEXT,
    iptal INTEGER NOT NULL DEFAULT 0,
    iptal_nedeni TEXT,
    mahsup_edilen REAL,
    avans_kalan REAL,
    kontor_miktari REAL,
    kontor_birimi TEXT,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- tahsilat_mahsup: allocation of a receipt to instalments
CREATE TABLE IF NOT EXISTS tahsilat_mahsup (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    tahsilat_id INTEGER,
    taksit_id INTEGER,
    mahsup_turu TEXT,
    tutar REAL,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- gider: cooperative expenses
CREATE TABLE IF NOT EXISTS gider (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    gider_no TEXT,
    tarih TEXT,
    su_kaynagi_id INTEGER,
    kategori TEXT,
    elektrik_fatura_id INTEGER,
    tedarikci TEXT,
    belge_no TEXT,
    tutar REAL,
    kdv REAL,
    odeme_sekli TEXT,
    aciklama TEXT,
    ariza_baslangic TEXT,
    ariza_bitis TEXT,
    kesinti_saat REAL,
    ortaklara_dagitilacak INTEGER DEFAULT 0,
    dagitim_anahtari TEXT,
    dagitim_karar_no TEXT,
    dagitildi INTEGER DEFAULT 0,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- tutanak: field inspection reports
CREATE TABLE IF NOT EXISTS tutanak (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    tutanak_no TEXT,
    tur TEXT,
    tarih_saat TEXT DEFAULT (strftime('%Y-%m-%d %H:%M:%S', 'now', 'localtime')),
    sezon_id INTEGER,
    ortak_id INTEGER,
    parsel_id INTEGER,
    su_kaynagi_id INTEGER,
    urun_id INTEGER,
    tespit_eden INTEGER,
    tanik TEXT,
    tespit_dekar REAL,
    tespit_sure_saat REAL,
    aciklama TEXT,
    fotograf TEXT,
    durum TEXT DEFAULT 'acik',
    yk_karar_no TEXT,
    karar_tarihi TEXT,
    tebellug_tarihi TEXT,
    karar_son_tarihi TEXT,
    onerilen_ceza REAL,
    ceza_tutari REAL,
    tahakkuk_id INTEGER,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- toplanti: general assemblies and board meetings
CREATE TABLE IF NOT EXISTS toplanti (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    toplanti_no TEXT,
    tur TEXT,
    toplanti_tarihi TEXT,
    ikinci_toplanti_tarihi TEXT,
    yer TEXT,
    ilan_tarihi TEXT,
    bakanlik_temsilci_basvuru TEXT,
    bakanlik_temsilcisi TEXT,
    gundem TEXT,
    asaleten_katilan INTEGER,
    vekaleten_katilan INTEGER,
    durum TEXT DEFAULT 'planlandi',
    aktif_ortak_sayisi INTEGER,
    yeter_sayi INTEGER,
    yeter_sayi_saglandi INTEGER,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- toplanti_karar: decisions of a meeting
CREATE TABLE IF NOT EXISTS toplanti_karar (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    toplanti_id INTEGER,
    gundem_maddesi INTEGER,
    karar_no TEXT,
    konu TEXT,
    karar_metni TEXT,
    kabul INTEGER,
    ret INTEGER,
    cekimser INTEGER,
    sonuc TEXT,
    sezon_id INTEGER,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- bildirim_kaydi: notification log and SMS queue
CREATE TABLE IF NOT EXISTS bildirim_kaydi (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    kanal TEXT,
    tur TEXT,
    ortak_id INTEGER,
    taksit_id INTEGER,
    plan_kalem_id INTEGER,
    telefon TEXT,
    mesaj TEXT,
    durum TEXT DEFAULT 'kuyrukta',
    tarih TEXT,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- banka_hareket: imported bank statement lines
CREATE TABLE IF NOT EXISTS banka_hareket (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    tarih TEXT,
    aciklama TEXT,
    tutar REAL,
    dekont_no TEXT,
    banka_hesabi TEXT,
    onerilen_ortak_id INTEGER,
    eslesme_yontemi TEXT,
    durum TEXT DEFAULT 'bekliyor',
    tahsilat_id INTEGER,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- cks_kayit: farmer registry (ÇKS) rows of a season
CREATE TABLE IF NOT EXISTS cks_kayit (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    sezon_id INTEGER,
    tckn TEXT,
    ad_soyad TEXT,
    mahalle_koy TEXT,
    ada TEXT,
    parsel_no TEXT,
    urun_adi TEXT,
    alan_dekar REAL,
    ortak_id INTEGER,
    parsel_id INTEGER,
    olusturma TEXT,
    guncelleme TEXT,
    olusturan_id INTEGER
);

-- indexes on the links the code filters on most
CREATE INDEX IF NOT EXISTS ix_parsel_su_kaynagi_id ON parsel (su_kaynagi_id);
CREATE INDEX IF NOT EXISTS ix_hidrant_su_kaynagi_id ON hidrant (su_kaynagi_id);
CREATE INDEX IF NOT EXISTS ix_urun_beyan_sezon_id ON urun_beyan (sezon_id);
CREATE INDEX IF NOT EXISTS ix_urun_beyan_ortak_id ON urun_beyan (ortak_id);
CREATE INDEX IF NOT EXISTS ix_urun_beyan_kalem_urun_beyan_id ON urun_beyan_kalem (urun_beyan_id);
CREATE INDEX IF NOT EXISTS ix_sulama_plani_kalem_sulama_plani_id ON sulama_plani_kalem (sulama_plani_id);
CREATE INDEX IF NOT EXISTS ix_sulama_kaydi_su_kaynagi_id ON sulama_kaydi (su_kaynagi_id);
CREATE INDEX IF NOT EXISTS ix_sulama_kaydi_hidrant_id ON sulama_kaydi (hidrant_id);
CREATE INDEX IF NOT EXISTS ix_tahakkuk_ortak_id ON tahakkuk (ortak_id);
CREATE INDEX IF NOT EXISTS ix_tahakkuk_sezon_id ON tahakkuk (sezon_id);
CREATE INDEX IF NOT EXISTS ix_tahakkuk_kalem_tahakkuk_id ON tahakkuk_kalem (tahakkuk_id);
CREATE INDEX IF NOT EXISTS ix_taksit_tahakkuk_id ON taksit (tahakkuk_id);
CREATE INDEX IF NOT EXISTS ix_taksit_ortak_id ON taksit (ortak_id);
CREATE INDEX IF NOT EXISTS ix_tahsilat_ortak_id ON tahsilat (ortak_id);
CREATE INDEX IF NOT EXISTS ix_tahsilat_mahsup_tahsilat_id ON tahsilat_mahsup (tahsilat_id);
CREATE INDEX IF NOT EXISTS ix_toplanti_karar_toplanti_id ON toplanti_karar (toplanti_id);
