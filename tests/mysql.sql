-- Sample schema for the MySQL tests: database shop with two tables.
CREATE DATABASE IF NOT EXISTS shop;
CREATE USER IF NOT EXISTS 'shop'@'localhost' IDENTIFIED BY 'shop';
CREATE USER IF NOT EXISTS 'shop'@'127.0.0.1' IDENTIFIED BY 'shop';
GRANT ALL ON shop.* TO 'shop'@'localhost';
GRANT ALL ON shop.* TO 'shop'@'127.0.0.1';
USE shop;
DROP TABLE IF EXISTS orders, customer;
CREATE TABLE customer (
  id INT NOT NULL PRIMARY KEY COMMENT '客户编号',
  name VARCHAR(50) NOT NULL COMMENT '客户名称',
  phone VARCHAR(20) NULL COMMENT '电话'
) COMMENT '客户';
CREATE TABLE orders (
  order_no CHAR(16) NOT NULL PRIMARY KEY COMMENT '订单号',
  amount DECIMAL(10,2) NULL COMMENT '金额'
) COMMENT '订单';
