-- Schema of an empty collection database. EmptyDatabase.db is built from this file by
-- make-empty-database.sh and shipped as the embedded resource DatabaseRecovery copies.
PRAGMA page_size = 1024;
-- Ids are GUID text, flags BOOLEAN (0/1), dates DATETIME (ISO text), images BLOB.

CREATE TABLE Configuration (Key TEXT NOT NULL, Value TEXT);
INSERT INTO Configuration (Key, Value) VALUES ('Version', '34');

CREATE TABLE Media (Id TEXT PRIMARY KEY, Name TEXT NOT NULL, Path TEXT, MediaType_Id TEXT);
CREATE TABLE MediaType (Id TEXT PRIMARY KEY, Name TEXT, Image BLOB);
CREATE TABLE Type (Id TEXT PRIMARY KEY, Name TEXT NOT NULL);
INSERT INTO Type (Id, Name) VALUES ('Apps','Apps'), ('Books','Books'), ('Games','Games'), ('Movie','Movie'),
    ('Music','Music'), ('Nds','Nds'), ('Series','Series'), ('XXX','XXX');
CREATE TABLE ResourcesType (Id TEXT PRIMARY KEY, Name TEXT NOT NULL);
INSERT INTO ResourcesType (Id, Name) VALUES ('Background','Background'), ('Cdart','Cdart'), ('Image','Image'), ('Trailer','Trailer');
CREATE TABLE Ressources (Id TEXT PRIMARY KEY, Item_Id TEXT, RessourceType_ID TEXT, Ressource BLOB, Link TEXT, IsDefault BOOLEAN);
CREATE TABLE CleanTitle (Id TEXT PRIMARY KEY, Value TEXT, Type TEXT);
CREATE TABLE Platform (Id TEXT PRIMARY KEY, Name TEXT NOT NULL, Image BLOB);
CREATE TABLE Language (Id TEXT PRIMARY KEY, ShortName TEXT, LongName TEXT, DisplayName TEXT, Image BLOB);
CREATE TABLE FileFormat (Id TEXT PRIMARY KEY, Name TEXT, Image BLOB);
CREATE TABLE AspectRatio (Id TEXT PRIMARY KEY, Name TEXT, Image BLOB);
CREATE TABLE AudioType (Id TEXT PRIMARY KEY, Name TEXT, Image BLOB);
CREATE TABLE BookFormat (Id TEXT PRIMARY KEY, Name TEXT, Image BLOB);
CREATE TABLE Job (Id TEXT PRIMARY KEY, Name TEXT NOT NULL);
CREATE TABLE MetaData (Id TEXT PRIMARY KEY, Name TEXT NOT NULL, Category TEXT);
CREATE TABLE Item_MetaData (Item_Id TEXT NOT NULL, MetaData_Id TEXT NOT NULL);

-- Publishers and genres
CREATE TABLE App_Editor (Id TEXT PRIMARY KEY, Name TEXT NOT NULL);
CREATE TABLE Movie_Studio (Id TEXT PRIMARY KEY, Name TEXT NOT NULL);
CREATE TABLE Music_Studio (Id TEXT PRIMARY KEY, Name TEXT NOT NULL);
CREATE TABLE XXX_Studio (Id TEXT PRIMARY KEY, Name TEXT NOT NULL);
CREATE TABLE AppType (Id TEXT PRIMARY KEY, DisplayName TEXT NOT NULL, RealName TEXT);
CREATE TABLE BookType (Id TEXT PRIMARY KEY, DisplayName TEXT NOT NULL, RealName TEXT);
CREATE TABLE GamezType (Id TEXT PRIMARY KEY, DisplayName TEXT NOT NULL, RealName TEXT);
CREATE TABLE Movie_Genre (Id TEXT PRIMARY KEY, DisplayName TEXT NOT NULL, RealName TEXT);
CREATE TABLE Music_Genre (Id TEXT PRIMARY KEY, DisplayName TEXT NOT NULL, RealName TEXT);
CREATE TABLE XXX_Genre (Id TEXT PRIMARY KEY, DisplayName TEXT NOT NULL, RealName TEXT);

-- Artists
CREATE TABLE Artist (Id TEXT PRIMARY KEY, FulleName TEXT, FirstName TEXT, LastName TEXT, Aka TEXT, Bio TEXT,
    BirthDay DATETIME, Death DATETIME, Breast TEXT, Ethnicity TEXT, PlaceBirth TEXT, WebSite TEXT, YearsActive TEXT, Picture BLOB);
CREATE TABLE Artist_Credits (Id TEXT PRIMARY KEY, Artist_Id TEXT NOT NULL, Title TEXT, BuyLink TEXT, Notes TEXT, ReleaseDate DATETIME);
CREATE TABLE Artist_Role (Id TEXT PRIMARY KEY, Artist_Id TEXT NOT NULL, Item_Id TEXT NOT NULL, Role TEXT);

-- Items
CREATE TABLE Apps (Id TEXT PRIMARY KEY, Title TEXT NOT NULL, BarCode TEXT, Editor_Id TEXT, Media_Id TEXT NOT NULL, Language_Id TEXT,
    Version TEXT, Description TEXT, Comments TEXT, FileName TEXT, FilePath TEXT, AddedDate DATETIME, ReleaseDate DATETIME,
    Rating INTEGER, PublicRating REAL, NumID INTEGER, IsDeleted BOOLEAN, IsWhish BOOLEAN, IsComplete BOOLEAN, Watched BOOLEAN,
    ToBeDeleted BOOLEAN, ToWatch BOOLEAN, smallCover BLOB);
CREATE TABLE Books (Id TEXT PRIMARY KEY, Title TEXT NOT NULL, BarCode TEXT, Editor_Id TEXT, Format_Id TEXT, Media_Id TEXT NOT NULL,
    Language_Id TEXT, ISBN TEXT, NbrPages INTEGER, IsRead BOOLEAN, IsDeleted BOOLEAN, IsWhish BOOLEAN, IsComplete BOOLEAN,
    Description TEXT, FileName TEXT, FilePath TEXT, AddedDate DATETIME, ReleaseDate DATETIME, ToBeDeleted BOOLEAN, Rating INTEGER,
    Comments TEXT, Rated INTEGER, smallCover BLOB, ToRead BOOLEAN, PublicRating REAL, NumID INTEGER, SerieTitle TEXT, SerieNumber INTEGER);
CREATE TABLE Gamez (Id TEXT PRIMARY KEY, Title TEXT NOT NULL, BarCode TEXT, Editor_Id TEXT, Media_Id TEXT NOT NULL, Language_Id TEXT,
    Platform_Id TEXT, Description TEXT, Comments TEXT, FileName TEXT, FilePath TEXT, AddedDate DATETIME, ReleaseDate DATETIME,
    Rating INTEGER, PublicRating REAL, Price INTEGER, Rated INTEGER, Runtime INTEGER, NumID INTEGER, IsDeleted BOOLEAN, IsWhish BOOLEAN,
    IsComplete BOOLEAN, Watched BOOLEAN, ToBeDeleted BOOLEAN, ToWatch BOOLEAN, smallCover BLOB);
CREATE TABLE Movie (Id TEXT PRIMARY KEY, Studio_Id TEXT, Media_Id TEXT NOT NULL, FileFormat_Id TEXT, AspectRatio_Id TEXT,
    Title TEXT NOT NULL, BarCode TEXT, Imdb TEXT, AlloCine TEXT, Rating INTEGER, Description TEXT, Runtime INTEGER, Tagline TEXT,
    Rated INTEGER, ReleaseDate DATETIME, Seen BOOLEAN, IsDeleted BOOLEAN, IsWhish BOOLEAN, IsComplete BOOLEAN, FileName TEXT,
    AddedDate DATETIME, FilePath TEXT, OriginalTitle TEXT, TobeDeleted BOOLEAN, Comments TEXT, Country TEXT, smallCover BLOB,
    ToWatch BOOLEAN, Goofs TEXT, PublicRating REAL, NumID INTEGER, OldFileName TEXT, OldFilePath TEXT);
CREATE TABLE Music (Id TEXT PRIMARY KEY, Title TEXT NOT NULL, BarCode TEXT, Studio_Id TEXT, Media_Id TEXT NOT NULL, Album TEXT,
    BitRate INTEGER, Runtime INTEGER, Description TEXT, Comments TEXT, FileName TEXT, FilePath TEXT, AddedDate DATETIME,
    ReleaseDate DATETIME, Rating INTEGER, PublicRating REAL, NumID INTEGER, IsDeleted BOOLEAN, IsWhish BOOLEAN, IsComplete BOOLEAN,
    Watched BOOLEAN, ToBeDeleted BOOLEAN, ToWatch BOOLEAN, smallCover BLOB);
CREATE TABLE Music_Tracks (Id TEXT PRIMARY KEY, Music_Id TEXT NOT NULL, Title TEXT);
CREATE TABLE Nds (Id TEXT PRIMARY KEY, Title TEXT NOT NULL, BarCode TEXT, Editor_Id TEXT, Media_Id TEXT NOT NULL, Language_Id TEXT,
    Description TEXT, Comments TEXT, FileName TEXT, FilePath TEXT, AddedDate DATETIME, ReleaseDate DATETIME, Rating INTEGER,
    PublicRating REAL, Rated INTEGER, NumID INTEGER, IsDeleted BOOLEAN, IsWhish BOOLEAN, IsComplete BOOLEAN, Watched BOOLEAN,
    ToBeDeleted BOOLEAN, ToWatch BOOLEAN, smallCover BLOB);
CREATE TABLE Series (Id TEXT PRIMARY KEY, Title TEXT NOT NULL, Description TEXT, Country TEXT, OfficialWebSite TEXT,
    IsInProduction BOOLEAN, Runtime INTEGER, Rated INTEGER, Studio_Id TEXT);
CREATE TABLE Series_Season (Id TEXT PRIMARY KEY, Series_Id TEXT NOT NULL, Season INTEGER, BarCode TEXT, Media_Id TEXT NOT NULL,
    Description TEXT, Comments TEXT, FileName TEXT, FilePath TEXT, AddedDate DATETIME, ReleaseDate DATETIME, Rating INTEGER,
    PublicRating REAL, NumID INTEGER, AvailableEpisodes INTEGER, MissingEpisodes INTEGER, TotalEpisodes INTEGER, IsDeleted BOOLEAN,
    IsWhish BOOLEAN, IsComplete BOOLEAN, Watched BOOLEAN, ToBeDeleted BOOLEAN, ToWatch BOOLEAN, smallCover BLOB);
CREATE TABLE Episodes (Id TEXT PRIMARY KEY, SeriesSeason_Id TEXT NOT NULL, Title TEXT, Rating INTEGER, StillPath TEXT);
CREATE TABLE XXX (Id TEXT PRIMARY KEY, Media_Id TEXT NOT NULL, Language_Id TEXT, FileFormat_Id TEXT, Title TEXT NOT NULL,
    BarCode TEXT, Rating INTEGER, Description TEXT, Runtime INTEGER, Seen BOOLEAN, ReleaseDate DATETIME, Comments TEXT,
    IsDeleted BOOLEAN, IsComplete BOOLEAN, IsWhish BOOLEAN, AddedDate DATETIME, FileName TEXT, FilePath TEXT, ToBeDeleted BOOLEAN,
    Studio_Id TEXT, Country TEXT, smallCover BLOB, ToWatch BOOLEAN, PublicRating REAL, NumID INTEGER);

-- Item links
CREATE TABLE Apps_AppType (Apps_Id TEXT NOT NULL, AppType_Id TEXT NOT NULL);
CREATE TABLE Books_BookType (Books_Id TEXT NOT NULL, BookType_Id TEXT NOT NULL);
CREATE TABLE Gamez_GamezType (Gamez_Id TEXT NOT NULL, GamezType_Id TEXT NOT NULL);
CREATE TABLE Movie_MovieGenre (Movie_Id TEXT NOT NULL, MovieGenre TEXT NOT NULL);
CREATE TABLE Music_MusicGenre (Music_Id TEXT NOT NULL, MusicGenre_Id TEXT NOT NULL);
CREATE TABLE Nds_GamezType (Nds_Id TEXT NOT NULL, GamezType_Id TEXT NOT NULL);
CREATE TABLE Series_MovieGenre (Series_Id TEXT NOT NULL, Genre_Id TEXT NOT NULL);
CREATE TABLE XXX_XXXGenre (XXX_Id TEXT NOT NULL, Genre_Id TEXT NOT NULL);

CREATE TABLE Book_Artist_Job (Book_Id TEXT NOT NULL, Artist_Id TEXT NOT NULL, Job_Id TEXT);
CREATE TABLE Movie_Artist_Job (Movie_Id TEXT NOT NULL, Artist_Id TEXT NOT NULL, Job_Id TEXT);
CREATE TABLE Music_Artist_Job (Music_Id TEXT NOT NULL, Artist_Id TEXT NOT NULL, Job_Id TEXT);
CREATE TABLE Series_Artist_Job (Series_Id TEXT NOT NULL, Artist_Id TEXT NOT NULL, Job_Id TEXT);
CREATE TABLE XXX_Artist_Job (XXX_Id TEXT NOT NULL, Artist_Id TEXT NOT NULL, Job_Id TEXT);

CREATE TABLE App_Links (Id TEXT PRIMARY KEY, Apps_Id TEXT NOT NULL, Path TEXT);
CREATE TABLE Book_Links (Id TEXT PRIMARY KEY, Books_Id TEXT NOT NULL, Path TEXT);
CREATE TABLE Gamez_Links (Id TEXT PRIMARY KEY, Gamez_Id TEXT NOT NULL, Path TEXT);
CREATE TABLE Movie_Links (Id TEXT PRIMARY KEY, Movie_Id TEXT NOT NULL, Path TEXT);
CREATE TABLE Music_Links (Id TEXT PRIMARY KEY, Music_Id TEXT NOT NULL, Path TEXT);
CREATE TABLE Nds_Links (Id TEXT PRIMARY KEY, Nds_Id TEXT NOT NULL, Path TEXT);
CREATE TABLE Series_Links (Id TEXT PRIMARY KEY, Series_Id TEXT NOT NULL, Path TEXT);
CREATE TABLE XXX_Links (Id TEXT PRIMARY KEY, XXX_Id TEXT NOT NULL, Path TEXT);

CREATE TABLE Apps_Ressources (Id TEXT PRIMARY KEY, Apps_Id TEXT NOT NULL, RessourceType_ID TEXT, Ressource BLOB, Link TEXT, IsDefault BOOLEAN);
CREATE TABLE Books_Ressources (Id TEXT PRIMARY KEY, Books_Id TEXT NOT NULL, RessourceType_ID TEXT, Ressource BLOB, Link TEXT, IsDefault BOOLEAN);
CREATE TABLE Gamez_Ressources (Id TEXT PRIMARY KEY, Gamez_Id TEXT NOT NULL, RessourceType_ID TEXT, Ressource BLOB, Link TEXT, IsDefault BOOLEAN);
CREATE TABLE Movie_Ressources (Id TEXT PRIMARY KEY, Movie_Id TEXT NOT NULL, RessourceType_ID TEXT, Ressource BLOB, Link TEXT, IsDefault BOOLEAN);
CREATE TABLE Music_Ressources (Id TEXT PRIMARY KEY, Music_Id TEXT NOT NULL, RessourceType_ID TEXT, Ressource BLOB, Link TEXT, IsDefault BOOLEAN);
CREATE TABLE Nds_Ressources (Id TEXT PRIMARY KEY, Nds_Id TEXT NOT NULL, RessourceType_ID TEXT, Ressource BLOB, Link TEXT, IsDefault BOOLEAN);
CREATE TABLE SeriesSeason_Ressources (Id TEXT PRIMARY KEY, SeriesSeason_Id TEXT NOT NULL, RessourceType_ID TEXT, Ressource BLOB, Link TEXT, IsDefault BOOLEAN);
CREATE TABLE XXX_Ressources (Id TEXT PRIMARY KEY, XXX_Id TEXT NOT NULL, RessourceType_ID TEXT, Ressource BLOB, Link TEXT, IsDefault BOOLEAN);

CREATE TABLE Movie_Audio (Id TEXT PRIMARY KEY, Movie_Id TEXT NOT NULL, Language_Id TEXT, Audio_Id TEXT);
CREATE TABLE Movie_SubTitle (Id TEXT PRIMARY KEY, Movie_Id TEXT NOT NULL, Language_Id TEXT NOT NULL);

-- Loans
CREATE TABLE Friends (Id TEXT PRIMARY KEY, Alias TEXT NOT NULL, NbrCurrentLoan INTEGER NOT NULL DEFAULT 0);
CREATE TABLE Loan (Id TEXT PRIMARY KEY, Friend_Id TEXT NOT NULL, Item_Id TEXT NOT NULL, ItemType_Id TEXT, IsBack BOOLEAN, BackDate DATETIME);
