CREATE TABLE Orders (Id int PRIMARY KEY, Customer text, Amount decimal(10, 2), OrderDate datetime);
INSERT INTO Orders VALUES (1, 'Alice', 12.50, '2024-03-05 14:30:00');
INSERT INTO Orders VALUES (2, 'Bob', 7.25, '2024-03-06 09:15:00');
INSERT INTO Orders VALUES (3, 'Carol', 100.00, '2024-03-07 18:00:00');
CREATE TABLE Products (Code int, Name text);
INSERT INTO Products VALUES (10, 'Pen');
INSERT INTO Products VALUES (20, 'Paper');
CREATE VIEW BigOrders AS SELECT Id, Amount FROM Orders WHERE Amount > 10;
