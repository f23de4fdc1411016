-- Stand-in for table lot of the parking system's own database, which this project does not hold.
-- Only the columns that CCLotCount (Proc.AccumCounts) reads: each lot's id and its current count.
CREATE TABLE lot ( id int, lot_count int );
