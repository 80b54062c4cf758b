-- Sample database for the SQL Server stand-in: rows to replicate and the procedure that
-- src/appsettings.json names. Loading it again starts the sample over.
CREATE DATABASE IF NOT EXISTS replication;
CREATE USER IF NOT EXISTS 'replication'@'localhost' IDENTIFIED BY 'replication';
CREATE USER IF NOT EXISTS 'replication'@'127.0.0.1' IDENTIFIED BY 'replication';
GRANT ALL ON replication.* TO 'replication'@'localhost', 'replication'@'127.0.0.1';
USE replication;
CREATE OR REPLACE TABLE SourceRows (ID INT PRIMARY KEY, Name VARCHAR(100) NOT NULL);
CREATE OR REPLACE TABLE ReplicatedRows (ID INT PRIMARY KEY, Name VARCHAR(100) NOT NULL);
INSERT INTO SourceRows VALUES (1, 'first'), (2, 'second'), (3, 'third');
DELIMITER //
CREATE OR REPLACE PROCEDURE ReplicateRows(INOUT ResultID INT, INOUT ResultMsg VARCHAR(4000))
BEGIN
  DECLARE EXIT HANDLER FOR SQLEXCEPTION
  BEGIN
    GET DIAGNOSTICS CONDITION 1 ResultMsg = MESSAGE_TEXT;
    SET ResultID = -1;
  END;
  INSERT INTO ReplicatedRows SELECT * FROM SourceRows
    WHERE ID NOT IN (SELECT ID FROM ReplicatedRows);
  SET ResultID = ROW_COUNT();
  SET ResultMsg = CONCAT(ResultID, ' rows replicated');
END //
DELIMITER ;
