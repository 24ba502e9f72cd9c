-- pumaMaliyet veritabani semasi (SQL Server)

create table MaliyetGurup (
    ID bigint identity(1,1) primary key,
    Kod nvarchar(50) not null unique,
    Isim nvarchar(100) null,
    Aktif bit null,
    Rapor bit null
);

create table MaliyetDagilim (
    MaliyetTip nvarchar(50) not null,
    NesneTip nvarchar(50) not null,
    NesneID bigint not null,
    DonemYil int not null,
    DonemAy int not null,
    GurupID bigint not null,
    Yuzde float null,
    primary key (MaliyetTip, NesneTip, NesneID, DonemYil, DonemAy, GurupID)
);

create table MaliyetSonuc (
    MaliyetYil int not null,
    MaliyetAy int not null,
    UretimYeriID bigint not null,
    UrunID bigint not null,
    Hammadde float null,
    Personel float null,
    Masraf float null,
    SatinAlma float null,
    Uretilen float null,
    BirimMaliyet float null,
    Satilan float null,
    Fire float null,
    Hibe float null,
    SayimFarki float null,
    OrtalamaSatisFiyati float null,
    KarZarar float null,
    KarZararYuzde float null,
    MaliyetGurupID bigint null,
    primary key (MaliyetYil, MaliyetAy, UretimYeriID, UrunID)
);

create table Masraf (
    ID bigint identity(1,1) primary key,
    Kod nvarchar(50) not null unique,
    Isim nvarchar(100) null,
    Merkez bit null,
    MHK nvarchar(50) null,
    Fonksiyon int null
);

create table NesneKayit (
    TabloAdi nvarchar(50) not null,
    NesneAdi nvarchar(50) not null,
    NesneID bigint not null,
    KayitIslem int null,
    KayitZamani datetime null,
    primary key (TabloAdi, NesneAdi, NesneID)
);

create table SistemKilit (
    KilitTarihi datetime not null
);

create table StokKarti (
    ID bigint identity(1,1) primary key,
    MaliyetGurupID bigint null
);

create table CariHareket (
    ID bigint identity(1,1) primary key,
    MasrafMerkeziID bigint null,
    MasrafID bigint null
);

create table StokHareket (
    ID bigint identity(1,1) primary key,
    MasrafMerkeziID bigint null,
    MasrafID bigint null
);

create table HavuzCari (
    ID bigint identity(1,1) primary key,
    DepoID bigint null,
    MasrafMerkeziID bigint null,
    MasrafID bigint null
);

create table HavuzStok (
    ID bigint identity(1,1) primary key,
    KarsiDepoID bigint null,
    MasrafMerkeziID bigint null,
    MasrafID bigint null
);
