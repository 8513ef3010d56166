-- Sample schema for the SQL Server stand-in tests, loaded into the PostgreSQL database shop.
DROP TABLE IF EXISTS orders, customer;
CREATE TABLE customer (
  id integer NOT NULL PRIMARY KEY,
  name varchar(50) NOT NULL,
  phone varchar(20) NULL
);
CREATE TABLE orders (
  order_no char(16) NOT NULL PRIMARY KEY,
  amount numeric(10,2) NULL DEFAULT 0
);
