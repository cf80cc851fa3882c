CREATE TABLE ScaleInfo (
    Id INTEGER PRIMARY KEY,
    ScaleID INTEGER NOT NULL UNIQUE,
    ScaleIP TEXT,
    ScaleMac TEXT,
    ScaleName TEXT,
    ScaleType TEXT,
    StoreID INTEGER NOT NULL
);
