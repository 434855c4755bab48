-- MariaDB: the two databases, the program's user and the tables its queries use.
CREATE DATABASE IF NOT EXISTS websafety;
CREATE DATABASE IF NOT EXISTS gcm;
CREATE USER IF NOT EXISTS 'websafety'@'%' IDENTIFIED BY 'websafety';
GRANT ALL PRIVILEGES ON websafety.* TO 'websafety'@'%';
GRANT ALL PRIVILEGES ON gcm.* TO 'websafety'@'%';

USE websafety;
CREATE TABLE IF NOT EXISTS unit (id INT PRIMARY KEY, unitid VARCHAR(10), internalid INT);
CREATE TABLE IF NOT EXISTS car (id INT PRIMARY KEY, unitid INT, matricula VARCHAR(20));
CREATE TABLE IF NOT EXISTS caralerts (carid INT, alertid INT, internalid INT, emails VARCHAR(255), repeats INT, timebetwrep INT, enabled INT);
CREATE TABLE IF NOT EXISTS person (id INT PRIMARY KEY, userid INT);
CREATE TABLE IF NOT EXISTS person2car (person_id INT, car_id INT);
CREATE TABLE IF NOT EXISTS fos_user_user (id INT PRIMARY KEY, email VARCHAR(255));

USE gcm;
CREATE TABLE IF NOT EXISTS gcm_config (userID INT, velocidadeRadar INT);
CREATE TABLE IF NOT EXISTS gcm_radar_config (unitID BIGINT, userID INT, radar INT);
