CREATE DATABASE IF NOT EXISTS tusam;
CREATE USER IF NOT EXISTS 'tusam'@'localhost' IDENTIFIED BY 'tusam';
GRANT ALL ON tusam.* TO 'tusam'@'localhost';
USE tusam;

CREATE TABLE IF NOT EXISTS SimStatus (
  IdTerminal BIGINT NOT NULL,
  IdGrupo INT NOT NULL,
  Ip VARCHAR(45),
  Mac VARCHAR(32),
  RobotVersion VARCHAR(32),
  MonitorVersion VARCHAR(32),
  Development BOOL NOT NULL DEFAULT 0,
  IdEnvironment INT NOT NULL DEFAULT 0,
  LastPing DATETIME,
  IdPingType INT NOT NULL DEFAULT 0,
  MonitorPing DATETIME,
  RestartStamp DATETIME,
  MonitorError TEXT,
  INDEX (IdTerminal, IdGrupo)
);

CREATE TABLE IF NOT EXISTS Terminal (IdTerminal BIGINT PRIMARY KEY, IdEnvironment INT NOT NULL);

CREATE TABLE IF NOT EXISTS Settings (Name VARCHAR(64) PRIMARY KEY, Value VARCHAR(255) NOT NULL);
INSERT IGNORE INTO Settings VALUES ('IdleTimeout', '300');
