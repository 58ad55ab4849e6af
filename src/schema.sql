-- Patient records of SignatureMessageServer (PostgreSQL).
-- The statements of DatabaseAccess (src/SignatureMessageServer/DatabaseAccess.cs) are kept in
-- StringTable (src/SignatureMessageServer/StringTable.cs); these are the tables they use.
-- Texts that DatabaseAccess cuts to their declared length (LookupId) are varchar(n).

-- Patients, identified by the practice's patient number (patnr); a patient row is
-- inserted with at least: INSERT INTO patient (patnr) VALUES (4711);
CREATE TABLE patient (
    patnr             integer PRIMARY KEY,
    nachname          varchar(50),
    vorname           varchar(50),
    titel             varchar(20),
    anrede            varchar(20),
    strasse           varchar(60),
    hausnr            varchar(10),
    plz               varchar(10),
    ort               varchar(50),
    notizen           text,
    status            integer,
    beginn            date,
    ende              date,
    wiedervorlage     date,
    kommentar         text,
    kontakt_id        integer,
    notfallkontakt_id integer,
    hausarzt_id       integer,
    ueberweiser_id    integer
);

-- Contact data of a patient (patient.kontakt_id) and of the patient's emergency contact
-- (patient.notfallkontakt_id); the e-mail address of the patient is kontakt.email.
CREATE TABLE kontakt (
    id             serial PRIMARY KEY,
    name           varchar(60),
    telefon        varchar(30),
    mobil          varchar(30),
    email          varchar(80),
    hinweis        varchar(100),
    arbeitgeber_id integer,
    beruf_id       integer
);

-- Looked-up values that kontakt rows link to.
CREATE TABLE arbeitgeber (
    id   serial PRIMARY KEY,
    name varchar(60)
);

CREATE TABLE beruf (
    id          serial PRIMARY KEY,
    bezeichnung varchar(50)
);

-- Documents (id = max(id) + 1) and the patient's document rows.
CREATE TABLE dokument (
    id        integer PRIMARY KEY,
    name      text,
    geloescht boolean,
    version   integer
);

CREATE TABLE patient_dokument (
    id            serial PRIMARY KEY,
    pat_code      bigint,
    datum         timestamp,
    gueltig_bis   timestamp,
    behandler     varchar(50),
    helfer        varchar(50),
    betreff       varchar(255),
    bemerkung     varchar(255),
    kategorie     varchar(50),
    schlagworte   varchar(255),
    seiten        integer,
    quelle        varchar(30),
    drucker_nr    integer,
    kopien        integer,
    dok_version   integer,
    dok_status    integer,
    dok_code      bigint,
    pfad          varchar(255),
    prioritaet    integer,
    erstellt_von  varchar(30),
    signatur_code bigint,
    gesperrt      boolean,
    sichtbar      boolean,
    freigabe_code bigint,
    dok_typ       varchar(20),
    ordner_nr     integer,
    reihenfolge   integer,
    dateiname     varchar(255),
    signatur      varchar(255),
    geaendert_von varchar(30)
);

-- Last dispatch (print, SMS, e-mail, letter, fax) of a patient; datum is the
-- short date text of the machine that wrote it.
CREATE TABLE versandprotokoll (
    id     serial PRIMARY KEY,
    patnr  integer,
    art    integer,
    nummer integer,
    datum  varchar(20)
);

-- Family doctors and referrers (id = max(id) + 1).
CREATE TABLE hausarzt (
    id       integer PRIMARY KEY,
    titel    varchar(30),
    anrede   varchar(30),
    name     varchar(60),
    vorname  varchar(60),
    strasse  varchar(60),
    plz      varchar(10),
    ort      varchar(50),
    telefon1 varchar(30),
    telefon2 varchar(30),
    fax      varchar(30),
    email    varchar(80)
);

CREATE TABLE ueberweiser (LIKE hausarzt INCLUDING ALL);
