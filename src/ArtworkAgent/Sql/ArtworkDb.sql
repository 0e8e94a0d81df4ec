CREATE TABLE ArtworkTask
(
    OrderNo nvarchar(50) NOT NULL,
    ProductName nvarchar(100) NOT NULL,
    XmlData ntext NOT NULL,
    Status int NOT NULL
);

CREATE TABLE Tbl_CarelabelList
(
    OrderNo nvarchar(50) NOT NULL
);
