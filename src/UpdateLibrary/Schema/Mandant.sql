# Tabellen eines FENVITO-Mandanten. Wird mit Generator2.Start_Create ausgeführt;
# $DATABASE1$ ist der Name der neuen Datenbank.
$VAR_ON$
CREATE DATABASE `$DATABASE1$` DEFAULT CHARACTER SET utf8mb4;
USE `$DATABASE1$`;

-- die Einstellungen des Mandanten; ePatchKanal: 1 Stabil, 2 Prärelease, 3 Test
CREATE TABLE mandant (
  MandantID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  aBezeichnung VARCHAR(100) NOT NULL DEFAULT '',
  aFenvitoVersion VARCHAR(20) NOT NULL DEFAULT '',
  aAvenueZielVersion VARCHAR(20) NOT NULL DEFAULT '',
  aAvenueMinVersion VARCHAR(20) NOT NULL DEFAULT '',
  ePatchKanal INT NOT NULL DEFAULT 1,
  aAvenueUpdatePfad VARCHAR(255) NOT NULL DEFAULT ''
);

CREATE TABLE mandantensprache (
  SpracheID INT NOT NULL PRIMARY KEY,
  ISO639_2B CHAR(3) NOT NULL
);

-- eTyp: 1 Benutzer, 2 Administrator, 3 Service
CREATE TABLE user (
  UserID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  aUserName VARCHAR(50) NOT NULL UNIQUE,
  eTyp INT NOT NULL DEFAULT 1,
  SpracheID INT NULL
);

-- eGruppe 0: Mandant
CREATE TABLE einstellung (
  eGruppe INT NOT NULL,
  aSchluessel VARCHAR(100) NOT NULL,
  aName VARCHAR(100) NOT NULL,
  aWert TEXT NULL,
  PRIMARY KEY (eGruppe, aSchluessel, aName)
);

-- die Windows-Dienste des Mandanten
CREATE TABLE dienst (
  aServiceName VARCHAR(100) NOT NULL PRIMARY KEY,
  eTyp INT NOT NULL,
  aDisplayName VARCHAR(100) NOT NULL,
  aServicePath VARCHAR(255) NOT NULL,
  aPcName VARCHAR(100) NOT NULL,
  aPcIdentifier VARCHAR(50) NOT NULL,
  aVersion VARCHAR(20) NOT NULL DEFAULT ''
);

CREATE TABLE urlaubsarten (
  UArtID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  aArt TEXT NOT NULL,
  bAbgezogen TINYINT NOT NULL DEFAULT 0,
  bBezahlt TINYINT NOT NULL DEFAULT 0,
  aBeschreibung TEXT NULL
);

-- Bereiche als Nested Set; BereicheID 0 ist die Wurzel
CREATE TABLE bereiche (
  BereicheID INT NOT NULL PRIMARY KEY,
  aBez VARCHAR(100) NOT NULL,
  typID INT NOT NULL DEFAULT 0,
  lft INT NOT NULL DEFAULT 0,
  rgt INT NOT NULL DEFAULT 0,
  root INT NULL
);

-- Berichtsgenerator
-- aName: der Name je Sprache als JSON
CREATE TABLE formulare (
  FormularID INT NOT NULL PRIMARY KEY,
  aName TEXT NOT NULL,
  SpracheID INT NULL,
  bDaten LONGBLOB NULL,
  aDateiname VARCHAR(255) NULL,
  nVersion INT NOT NULL DEFAULT 0,
  dAenderung DATETIME NULL
);

CREATE TABLE benutzerreport (
  BenutzerReportID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  aBezeichnung VARCHAR(100) NOT NULL,
  aBemerkungen TEXT NULL,
  ModulID INT NOT NULL DEFAULT 0,
  FormularID INT NULL,
  Versionhash VARCHAR(40) NOT NULL DEFAULT 'neu'
);

CREATE TABLE tabelle (
  TabelleID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  aTabellenName VARCHAR(64) NOT NULL
);

CREATE TABLE datenbankfelder (
  DatenbankfeldID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TabelleID INT NOT NULL,
  aFeld VARCHAR(64) NOT NULL,
  aBezeichnung VARCHAR(100) NOT NULL DEFAULT '',
  eTyp INT NOT NULL DEFAULT 0
);

-- JoinTableID verweist auf eine andere Zeile, JoinColumnID auf datenbankfelder
CREATE TABLE tablejoin (
  TableJoinID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  BenutzerReportID INT NOT NULL,
  TabelleID INT NULL,
  aAlias VARCHAR(30) NOT NULL,
  eJoinType TINYINT NOT NULL DEFAULT 0,
  JoinTableID INT NULL,
  JoinColumnID INT NULL
);

-- TableID ist die TableJoinID der Tabelle im Bericht
CREATE TABLE filtercondition (
  FilterConditionID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  BenutzerReportID INT NOT NULL,
  TableID INT NOT NULL,
  FieldID INT NOT NULL,
  eConditionType TINYINT NOT NULL DEFAULT 0,
  aWert1 VARCHAR(255) NOT NULL DEFAULT '',
  aAnzeigeWert1 VARCHAR(255) NOT NULL DEFAULT '',
  aWert2 VARCHAR(255) NOT NULL DEFAULT '',
  aAnzeigeWert2 VARCHAR(255) NOT NULL DEFAULT ''
);
