-- Tables of the Authentication filter, with the columns it reads and writes.
CREATE TABLE IT_M_OauthAccessTokens (Id int, AccessToken nvarchar(2000), ClientId int, UserId int);
CREATE TABLE IT_M_Oauthclients (Id int, UserId int);
CREATE TABLE IT_M_Users (Id int, ProductID int);
CREATE TABLE IT_M_Products (Id int, Name nvarchar(100));
CREATE TABLE IT_M_Scopes (ID int, Scope nvarchar(100), ProId int);
CREATE TABLE IT_M_Analytics (ClientId int, AccessTokenPK int, ScopeId int, Environment nvarchar(100), Status int, ResponseMessage nvarchar(4000), ResponseTime nvarchar(50), CreatedBy int, CreatedDate nvarchar(50), HttpMethod nvarchar(10), RequestURL nvarchar(2000));
CREATE TABLE IT_C_ErrDetail (ModuleName nvarchar(50), Errdesc nvarchar(4000), ErrDate nvarchar(50), ErrType nvarchar(1), ErrById nvarchar(50), Error nvarchar(4000), ClientID nvarchar(50), UserID nvarchar(50), APIName nvarchar(200));
