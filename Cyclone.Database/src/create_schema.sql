-- The image database's tables, as CycloneModel.ssdl describes them; child rows go with their plate or image set.
CREATE TABLE IF NOT EXISTS [Plate] (
    [Barcode] nvarchar NOT NULL PRIMARY KEY,
    [Assay] nvarchar,
    [Name] nvarchar,
    [Notes] nvarchar
);
CREATE TABLE IF NOT EXISTS [PlateScan] (
    [ID] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [PlateID] nvarchar NOT NULL REFERENCES [Plate] ([Barcode]) ON DELETE CASCADE,
    [Scanned] datetime,
    [Notes] nvarchar
);
CREATE TABLE IF NOT EXISTS [ImageSet] (
    [ID] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [PlateID] nvarchar NOT NULL REFERENCES [Plate] ([Barcode]) ON DELETE CASCADE,
    [Name] nvarchar,
    [Type] integer,
    [Created] datetime,
    [Notes] nvarchar
);
CREATE TABLE IF NOT EXISTS [Image] (
    [ID] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [Label] nvarchar,
    [Path] nvarchar,
    [ImageSetID] integer NOT NULL REFERENCES [ImageSet] ([ID]) ON DELETE CASCADE,
    [Notes] nvarchar
);
CREATE TABLE IF NOT EXISTS [CellCount] (
    [ID] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [PlateID] nvarchar NOT NULL REFERENCES [Plate] ([Barcode]) ON DELETE CASCADE,
    [Label] nvarchar,
    [Count] integer,
    [Notes] nvarchar,
    [Flag] integer
);
CREATE TABLE IF NOT EXISTS [Outgassing] (
    [ID] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [PlateID] nvarchar NOT NULL REFERENCES [Plate] ([Barcode]) ON DELETE CASCADE,
    [Started] datetime,
    [Ended] datetime,
    [DurationMinutes] integer
);
