# Tabellen eines FENVITO-Mandanten. Wird mit Generator2.Start_Create ausgeführt;
# $DATABASE1$ ist der Name der neuen Datenbank.
$VAR_ON$
CREATE DATABASE `$DATABASE1$` DEFAULT CHARACTER SET utf8mb4;
USE `$DATABASE1$`;

CREATE TABLE mandant (
  MandantID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  aBezeichnung VARCHAR(100) NOT NULL DEFAULT '',
  aFenvitoVersion VARCHAR(20) NOT NULL DEFAULT ''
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
