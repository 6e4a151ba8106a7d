create table Personal (
    Idx int identity primary key,
    Date datetime,
    NickName nvarchar(50),
    Other nvarchar(50),
    Winner nvarchar(50)
);

create table tournament (
    Idx int identity primary key,
    Date datetime,
    NickName nvarchar(50),
    Users nvarchar(500),
    Winner nvarchar(50)
);

create table RoomList (
    Idx int identity primary key,
    RoomType int,
    RoomName nvarchar(100),
    Now int,
    Max int,
    Pname nvarchar(50)
);
