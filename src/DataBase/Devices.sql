PRAGMA key='<database-password>';
-- Devices.db, read through SqlLiteManager. Every column the code reads is NOT NULL and holds the
-- storage class its getter wants (INTEGER for GetInt32/GetByte/GetBoolean, TEXT for GetString).
-- Device and module ids are this file's own choice; a device must report them in Device_GetID / Device_GetAUX.

-- Read with SELECT *: the column order is part of the contract.
CREATE TABLE Tb_Modules(Module_Id INTEGER PRIMARY KEY, SpeedId INTEGER NOT NULL, Name TEXT NOT NULL,
 UnlockFlashCode INTEGER NOT NULL, BytePerSlot INTEGER NOT NULL, SlotPerBlock INTEGER NOT NULL);
INSERT INTO Tb_Modules VALUES(20,3,'CAN',1,256,8),(31,3,'PLIP',2,256,8),(47,3,'SLI',3,256,8);

-- Names are matched by CM_DeviceFactory; Device_Id 0 must stay (it gets list key 0). BaudRate 0 = search all rates.
CREATE TABLE Tb_Devices(Device_Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, BaudRate INTEGER NOT NULL,
 Enabled INTEGER NOT NULL DEFAULT 1, Module_Id INTEGER NOT NULL DEFAULT 0);
INSERT INTO Tb_Devices(Device_Id,Name,BaudRate) VALUES(0,'Auto',0),(3,'HPA 3',1200),(14,'ActivePark',1200),
 (17,'HPA EVO',9600),(25,'M327/325',1200),(42,'BLE42',9600),(61,'Test_Cap461',9600),(99,'M8299',9600),
 (108,'EasyCan EVO PSA',9600),(109,'EasyCan EVO CAN',9600),(110,'DEFCOM',9600);
INSERT INTO Tb_Devices VALUES(50,'Easy CAN',9600,1,20),(111,'Unused',9600,0,0); -- 111: disabled, listed only by Query_GetDevices(false)
UPDATE Tb_Devices SET Module_Id=20 WHERE Device_Id IN(99,109); -- their CAN module (Device_GetAUX): the CAN protocol list needs it

CREATE VIEW v_GetDeviceInfo AS SELECT d.Device_Id, d.Name, d.Module_Id, IFNULL(m.Name,'') AS Module_Name, d.Enabled
 FROM Tb_Devices d LEFT JOIN Tb_Modules m ON m.Module_Id = d.Module_Id;

-- One row per device parameter. Type: 0 combo, 1 checkbox, 2 text box. SpecialType: 1 CAN protocols,
-- 2 CAN transponder, 4 PLIP config. Address is the byte address, Size the bytes read.
CREATE TABLE Rl_DeviceParameters(Device_Id INTEGER NOT NULL, Parameter_Id INTEGER NOT NULL,
 Type INTEGER NOT NULL DEFAULT 2, SpecialType INTEGER NOT NULL DEFAULT 0, HiddenUnder_ParId INTEGER NOT NULL DEFAULT 0,
 Address INTEGER, Size INTEGER NOT NULL DEFAULT 1, BitMask INTEGER NOT NULL DEFAULT 255, PRIMARY KEY(Device_Id, Parameter_Id));
-- Combo options: Value is the raw byte the device class expects.
CREATE TABLE Rl_ParameterValues(Device_Id INTEGER NOT NULL, Parameter_Id INTEGER NOT NULL, Value INTEGER NOT NULL,
 PRIMARY KEY(Device_Id, Parameter_Id, Value));

-- Read with SELECT * and positional getters. Rows of a device come in Parameter_Id order, so hidden
-- children are listed under their parent in that order. ValLang_Id = Parameter_Id*1000+Value on combo rows.
CREATE VIEW v_GetDeviceParameters AS SELECT p.Device_Id, p.Parameter_Id, p.Type, p.SpecialType, p.HiddenUnder_ParId,
 printf('%X', p.Address) AS Address, p.Size, printf('%X', p.BitMask) AS BitMask, p.Parameter_Id AS ParLang_Id,
 IFNULL(v.Value, 0) AS Value, IFNULL(p.Parameter_Id*1000+v.Value, 0) AS ValLang_Id
 FROM Rl_DeviceParameters p LEFT JOIN Rl_ParameterValues v ON v.Device_Id = p.Device_Id AND v.Parameter_Id = p.Parameter_Id
 ORDER BY p.Device_Id, p.Parameter_Id, v.Value;

-- Parameter ids per device (from..to): the ids each class puts on its pages or reads.
-- 25 M325+M327, 3 HPA3, 14 ActivePark14+Plus, 61 Test_Cap461, 99 M8299, 50 EasyCan CAN/PLIP/SLI,
-- 42 BLE42, 110 DEFCOM, 17 HPA_Evo+NoUS, 108 EasyCan_EVO_PSA, 109 EasyCan_EVO_CAN.
WITH RECURSIVE r(d,a,b) AS (VALUES
 (25,123,130),(25,140,141),(25,143,143),(25,145,145),(25,147,147),(25,149,149),(25,151,151),(25,153,153),
 (25,163,170),(25,237,237),(25,258,258),(25,264,267),
 (3,93,130),(3,140,141),(3,143,143),(3,145,145),(3,147,147),(3,149,149),(3,151,151),(3,153,162),
 (14,171,173),(14,175,176),(14,178,179),(14,181,182),(14,184,203),(14,206,225),(14,227,235),(14,260,263),
 (61,238,240),
 (99,1,1),(99,12,12),(99,15,18),(99,25,25),(99,54,55),(99,226,226),(99,236,236),(99,268,271),(99,273,274),
 (50,1,1),(50,3,3),(50,15,17),(50,55,55),(50,61,92),(50,248,256),
 (42,36,53),(42,59,59),(42,237,247),(42,257,257),
 (110,276,284),(110,286,307),(110,309,315),
 (17,1,29),(17,259,259),(17,273,275),
 (108,1,2),(108,12,14),(108,16,17),(108,27,29),(108,273,275),
 (109,1,5),(109,8,9),(109,12,12),(109,14,23),(109,25,29),(109,54,55),(109,238,238),(109,240,240),(109,244,246),
 (109,273,275),(109,316,351),(109,353,367)),
 s(d,i,b) AS (SELECT d,a,b FROM r UNION ALL SELECT d,i+1,b FROM s WHERE i<b)
INSERT INTO Rl_DeviceParameters(Device_Id, Parameter_Id) SELECT d,i FROM s;

WITH RECURSIVE c(d,p,mx) AS (VALUES(99,12,8),(17,12,8),(108,12,8),(109,12,8),(42,47,10),(109,347,10),
 (50,248,7),(50,249,3),(50,250,3)),
 n(v) AS (SELECT 0 UNION ALL SELECT v+1 FROM n WHERE v<10)
INSERT INTO Rl_ParameterValues SELECT d,p,v FROM c JOIN n ON v<=mx;
UPDATE Rl_DeviceParameters SET Type=0 WHERE EXISTS(SELECT 1 FROM Rl_ParameterValues v
 WHERE v.Device_Id=Rl_DeviceParameters.Device_Id AND v.Parameter_Id=Rl_DeviceParameters.Parameter_Id);

-- Checkboxes and bit flags (the classes test Value & BitMask).
UPDATE Rl_DeviceParameters SET Type=1, BitMask=1 WHERE
 Device_Id=25 AND Parameter_Id IN(170,237,267) OR Device_Id=3 AND Parameter_Id=118
 OR Device_Id=14 AND Parameter_Id IN(173,176,179,182,185,202,203,221,228,230) OR Device_Id=61 AND Parameter_Id=240
 OR Device_Id=50 AND Parameter_Id=89 OR Device_Id=42 AND Parameter_Id IN(42,237,238,239,240,241,242,243,244,245,246,247,257)
 OR Device_Id IN(17,108,109) AND Parameter_Id IN(19,23,27,28,29)
 OR Device_Id=109 AND Parameter_Id IN(316,328,329,332,333,336,337,340,341,344,345,359,360);
UPDATE Rl_DeviceParameters SET Type=1, BitMask=2 WHERE Device_Id=42 AND Parameter_Id BETWEEN 49 AND 53
 OR Device_Id IN(17,108,109) AND Parameter_Id=275 OR Device_Id=109 AND Parameter_Id IN(327,331,335,339,343,348,350);
UPDATE Rl_DeviceParameters SET Type=1, BitMask=16 WHERE Device_Id=109 AND Parameter_Id IN(357,364);
UPDATE Rl_DeviceParameters SET Type=1, BitMask=1<<(Parameter_Id-311) WHERE Device_Id=110 AND Parameter_Id BETWEEN 311 AND 315;
-- One-shot boxes over the whole byte: the classes test Value[0] == 1 (free override, delete keys, delete HCS).
UPDATE Rl_DeviceParameters SET Type=1 WHERE Device_Id=50 AND Parameter_Id IN(76,91) OR Device_Id=110 AND Parameter_Id=307;

UPDATE Rl_DeviceParameters SET SpecialType=1, Type=0 WHERE Device_Id IN(99,109) AND Parameter_Id=54 OR Device_Id=50 AND Parameter_Id=86;
UPDATE Rl_DeviceParameters SET SpecialType=2 WHERE Device_Id IN(99,50,109) AND Parameter_Id=55;
UPDATE Rl_DeviceParameters SET SpecialType=4 WHERE Device_Id=50 AND Parameter_Id BETWEEN 248 AND 250;

-- Hidden children (HiddenParameters[0], [1], ... of the parent in WriteParameters/UpdateRealTimeParameters);
-- each is on a page of its class, where the GUI finds its value.
UPDATE Rl_DeviceParameters SET HiddenUnder_ParId=12 WHERE Device_Id IN(99,17,108,109) AND Parameter_Id IN(273,274)
 OR Device_Id=109 AND Parameter_Id=367;
UPDATE Rl_DeviceParameters SET HiddenUnder_ParId=269 WHERE Device_Id=99 AND Parameter_Id=271; -- the percentage M8299 pairs with 269
UPDATE Rl_DeviceParameters SET HiddenUnder_ParId=170 WHERE Device_Id=25 AND Parameter_Id=258;
-- The PLIP trio 248/249/250 is shown and edited row by row: no link, DeviceBase.UpdateHiddenValues pairs them.
UPDATE Rl_DeviceParameters SET HiddenUnder_ParId=CASE WHEN Parameter_Id<91 THEN 87 ELSE 91 END
 WHERE Device_Id=50 AND Parameter_Id IN(88,89,90,92);
UPDATE Rl_DeviceParameters SET HiddenUnder_ParId=CASE Parameter_Id WHEN 221 THEN 172 WHEN 185 THEN 186 WHEN 203 THEN 202
 WHEN 228 THEN 227 WHEN 230 THEN 229 WHEN 173 THEN 175 WHEN 176 THEN 178 WHEN 179 THEN 181 WHEN 182 THEN 184
 ELSE 175+3*(Parameter_Id-260) END WHERE Device_Id=14 AND Parameter_Id IN(173,176,179,182,185,203,221,228,230,260,261,262,263);

-- Multi-byte values. Rows that overlay others (a code key over its digits, the PLIP trio) get that address.
UPDATE Rl_DeviceParameters SET Size=8, Address=123 WHERE Device_Id IN(25,3) AND Parameter_Id=140;
UPDATE Rl_DeviceParameters SET Size=5, Address=154 WHERE Device_Id=3 AND Parameter_Id=121;
UPDATE Rl_DeviceParameters SET Size=4, Address=159 WHERE Device_Id=3 AND Parameter_Id=122;
UPDATE Rl_DeviceParameters SET Size=3, Address=248 WHERE Device_Id=50 AND Parameter_Id=255;
UPDATE Rl_DeviceParameters SET Size=3 WHERE Device_Id=42 AND Parameter_Id IN(36,37,38,39,40,46) OR Device_Id=109 AND Parameter_Id=361;
UPDATE Rl_DeviceParameters SET Size=5 WHERE Device_Id=42 AND Parameter_Id IN(41,59) OR Device_Id IN(17,109) AND Parameter_Id=5
 OR Device_Id=50 AND Parameter_Id=87 OR Device_Id=110 AND Parameter_Id=299;
UPDATE Rl_DeviceParameters SET Size=6 WHERE Device_Id=42 AND Parameter_Id=257 OR Device_Id=110 AND Parameter_Id IN(284,287,289,291,293,295)
 OR Device_Id=109 AND Parameter_Id IN(330,334,338,342,346,349,351);
UPDATE Rl_DeviceParameters SET Size=4 WHERE Device_Id=42 AND Parameter_Id=48 OR Device_Id=110 AND Parameter_Id=301;
UPDATE Rl_DeviceParameters SET Size=2 WHERE Device_Id=14 AND Parameter_Id=235 OR Device_Id=110 AND Parameter_Id=303;
-- EasyCan_EVO_CAN writes 366 at address 107 itself.
UPDATE Rl_DeviceParameters SET Address=107 WHERE Device_Id=109 AND Parameter_Id=366;
-- Addresses: own 8-byte slot at 0x400+8*Parameter_Id for values wider than one byte; else the
-- Parameter_Id itself.
UPDATE Rl_DeviceParameters SET Address=1024+8*Parameter_Id WHERE Address IS NULL AND Size>1;
UPDATE Rl_DeviceParameters SET Address=Parameter_Id WHERE Address IS NULL;

-- Texts: the real labels are not known, so each parameter gets 'P<id> short' / 'P<id> long' and each
-- combo value its number, the same in every language.
CREATE TABLE Tb_ParametersLanguage(ParLang_Id INTEGER PRIMARY KEY, German_Short TEXT NOT NULL, German_Long TEXT NOT NULL,
 English_Short TEXT NOT NULL, English_Long TEXT NOT NULL, Spanish_Short TEXT NOT NULL, Spanish_Long TEXT NOT NULL,
 French_Short TEXT NOT NULL, French_Long TEXT NOT NULL, Italian_Short TEXT NOT NULL, Italian_Long TEXT NOT NULL);
INSERT INTO Tb_ParametersLanguage SELECT i,s,l,s,l,s,l,s,l,s,l FROM (SELECT DISTINCT Parameter_Id AS i,
 'P'||Parameter_Id||' short' AS s, 'P'||Parameter_Id||' long' AS l FROM Rl_DeviceParameters);
CREATE TABLE Tb_ValuesLanguage(ValLang_Id INTEGER PRIMARY KEY, German TEXT NOT NULL, English TEXT NOT NULL,
 Spanish TEXT NOT NULL, French TEXT NOT NULL, Italian TEXT NOT NULL);
INSERT INTO Tb_ValuesLanguage VALUES(0,'','','','','');
INSERT INTO Tb_ValuesLanguage SELECT DISTINCT Parameter_Id*1000+Value, Value, Value, Value, Value, Value FROM Rl_ParameterValues;

-- Known to SqlLiteManager, not called by the program; kept empty.
CREATE TABLE Rl_ProductGuiCfg(Device_Id INTEGER NOT NULL, Parameter_Id INTEGER NOT NULL, Enabled INTEGER NOT NULL,
 Page INTEGER NOT NULL, PRIMARY KEY(Device_Id, Parameter_Id));
CREATE TABLE Tb_SaveList(Table_ID INTEGER NOT NULL, FileName TEXT NOT NULL, Device_ID INTEGER NOT NULL);
