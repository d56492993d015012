# Die zentrale Datenbank von SyneLin mit den Mandanten. Wird mit Generator2.Start_Create
# ausgeführt; $DATABASE1$ ist ihr Name (Registry-Wert Database, "mandanten").
$VAR_ON$
CREATE DATABASE `$DATABASE1$` DEFAULT CHARACTER SET utf8mb4;
USE `$DATABASE1$`;

-- eInterface: 1 MySQL
CREATE TABLE mandanten (
  MandantID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  aBezeichnung VARCHAR(100) NOT NULL,
  aDatenbank VARCHAR(64) NOT NULL,
  aHost VARCHAR(100) NOT NULL DEFAULT 'localhost',
  nPort INT NOT NULL DEFAULT 3306,
  eInterface INT NOT NULL DEFAULT 1,
  bAdminSperre TINYINT NOT NULL DEFAULT 0
);
