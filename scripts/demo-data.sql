-- Sample tables for the project "demo", the same on MariaDB and PostgreSQL (see README).
CREATE TABLE users (id INT PRIMARY KEY, name VARCHAR(100) NOT NULL, note TEXT NULL, created TIMESTAMP NULL, balance DECIMAL(10,2) NULL);
CREATE TABLE orders (id INT PRIMARY KEY, user_id INT NOT NULL, amount DECIMAL(10,2), FOREIGN KEY (user_id) REFERENCES users(id));
INSERT INTO users VALUES (1, 'O''Brien', 'it''s here', '2024-01-02 03:04:05', 12.50), (2, 'plain', NULL, NULL, NULL);
INSERT INTO orders VALUES (1, 1, 3.25), (2, 2, 7.00);
