PRAGMA key='<database-password>';
-- LOG_Labels.db: SELECT * FROM Tb_LogEvents, Id = SqlLiteManager.LogDecoded. The real texts are not
-- known: every language column holds the same short English text.
CREATE TABLE Tb_LogEvents(Id INTEGER PRIMARY KEY, German TEXT NOT NULL DEFAULT '', English TEXT NOT NULL,
 Spanish TEXT NOT NULL DEFAULT '', French TEXT NOT NULL DEFAULT '', Italian TEXT NOT NULL DEFAULT '');
INSERT INTO Tb_LogEvents(Id, English) VALUES(0,'Not decoded'),(1,'Empty'),(2,'Unknown'),(3,'Doors'),(4,'Trunk'),
 (5,'Bonnet'),(6,'Ultrasound'),(7,'Aux'),(8,'Shut-off'),(9,'Boot'),(10,'Reset'),(11,'Low battery'),
 (12,'Battery failure'),(13,'Wire cut'),(14,'Device paired'),(15,'Pairing start'),(16,'Pairing end'),
 (17,'Jamming detected'),(18,'Jamming disabled'),(19,'Accelerometer'),(20,'Key'),(21,'Log memory empty'),
 (22,'Watchdog armed'),(23,'Watchdog disarmed'),(24,'Stack overflow armed'),(25,'Stack overflow disarmed');
UPDATE Tb_LogEvents SET German=English, Spanish=English, French=English, Italian=English;
