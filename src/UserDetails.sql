CREATE TABLE UserDetails (
    UserName varchar(50),
    LoginPassword varchar(50),
    SignaturePassword varchar(50),
    AuthorityLevel int,
    PasswordExpiryDuration int,
    FirstName varchar(50),
    LastName varchar(50),
    UniqueID varchar(50),
    LoginPasswordChangeDate datetime,
    SignaturePasswordChangeDate datetime,
    LoginPasswordChanged bit,
    SignaturePasswordChanged bit,
    IsEnabled bit
)
