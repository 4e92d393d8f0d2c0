-- The database objects that the three insert methods call, for SQL Server (database BlogSamples).
CREATE TABLE dbo.Customers
(
    FirstName nvarchar(50),
    LastName nvarchar(50),
    Address1 nvarchar(50),
    Address2 nvarchar(50),
    City nvarchar(50),
    State nvarchar(50),
    Country nvarchar(50),
    ZipCode nvarchar(50)
)
GO

CREATE PROCEDURE Customers_Insert
    @firstname nvarchar(50), @lastname nvarchar(50), @address1 nvarchar(50), @address2 nvarchar(50),
    @city nvarchar(50), @state nvarchar(50), @country nvarchar(50), @zipcode nvarchar(50)
AS
    INSERT INTO dbo.Customers VALUES (@firstname, @lastname, @address1, @address2, @city, @state, @country, @zipcode)
GO

CREATE PROCEDURE Customer_Insert_XML
    @customerxml varchar(max)
AS
    DECLARE @doc xml = CAST(@customerxml AS xml)
    INSERT INTO dbo.Customers
    SELECT c.value('@firstname', 'nvarchar(50)'), c.value('@lastname', 'nvarchar(50)'),
        c.value('@address1', 'nvarchar(50)'), c.value('@address2', 'nvarchar(50)'),
        c.value('@city', 'nvarchar(50)'), c.value('@state', 'nvarchar(50)'),
        c.value('@country', 'nvarchar(50)'), c.value('@zipcode', 'nvarchar(50)')
    FROM @doc.nodes('/Root/Customer') AS t(c)
GO
