CREATE TABLE T_OrderHeader
(
    MaximNO nvarchar(50) NOT NULL PRIMARY KEY,
    BrandId nvarchar(50) NOT NULL,
    CustomerPO nvarchar(50) NOT NULL
);

CREATE TABLE T_OrderProduct
(
    OrderProductNO nvarchar(50) NOT NULL PRIMARY KEY,
    MaximNO nvarchar(50) NOT NULL,
    ProductCode nvarchar(100) NOT NULL,
    OrderQty int NOT NULL,
    CustArtWork_PDF nvarchar(260) NULL
);

CREATE TABLE T_OrderProductItem
(
    ProductItemNO nvarchar(50) NOT NULL PRIMARY KEY,
    OrderProductNO nvarchar(50) NOT NULL,
    MaximNO nvarchar(50) NOT NULL,
    ProductCode nvarchar(100) NOT NULL,
    ProductTplCode nvarchar(50) NULL,
    ItemRowNO nvarchar(10) NOT NULL,
    OrderQty int NOT NULL
);

CREATE TABLE T_OrderProductItemVarData
(
    ProductItemNO nvarchar(50) NOT NULL PRIMARY KEY,
    ItemRowId nvarchar(50) NOT NULL,
    var004 nvarchar(200) NULL,
    var006 nvarchar(200) NULL,
    var007 nvarchar(200) NULL,
    var012 nvarchar(200) NULL,
    var021 nvarchar(200) NULL
);

CREATE TABLE Tbl_Product
(
    ProductCode nvarchar(100) NOT NULL PRIMARY KEY,
    ProductType int NOT NULL,
    FormatId nvarchar(50) NOT NULL
);

CREATE TABLE Tbl_ProductTpl
(
    ProductTplCode nvarchar(50) NOT NULL PRIMARY KEY,
    TplName nvarchar(200) NOT NULL
);
