-- ERP sample for the SQL Server stand-in: the tables and columns that the report query reads.
-- Text compares case-insensitively, as under SQL Server's default collation.
DROP TABLE IF EXISTS simulationm, simulationt, simulationb, planningt, mktsalesorderm, mktsalesordert, party,
    status, item, invgrnt, invissuem, invissuet, rsgroup, process, grnprocess, processcompleted;
DROP COLLATION IF EXISTS ci;
CREATE COLLATION ci (provider = icu, locale = 'und-u-ks-level2', deterministic = false);

CREATE TABLE simulationm (smid int, smno text COLLATE ci, smdate timestamp);
CREATE TABLE simulationt (smid int, productid int, qty numeric(18,2), planid int);
CREATE TABLE planningt (plid int, soid int, productid int);
CREATE TABLE mktsalesorderm (soid int, orderingpartyid int);
CREATE TABLE mktsalesordert (soid int, itemid int, rate numeric(18,2));
CREATE TABLE party (partyid int, pname text COLLATE ci);
CREATE TABLE status (stid int, sname text COLLATE ci);
CREATE TABLE item (itemid int, statusid int, sgrid int);
CREATE TABLE simulationb (smid int, itemid int);
CREATE TABLE invgrnt (grnid int, itemid int, rate numeric(18,2));
CREATE TABLE invissuem (imid int, storeid int);
CREATE TABLE invissuet (itid int, imid int, itemid int, issueqty numeric(18,2), irate numeric(18,2), grnno int, smid int);
CREATE TABLE rsgroup (sgrid int, grid int);
CREATE TABLE process (pid int, mpid int);
CREATE TABLE grnprocess (grnpid int, processid int, noofbend int);
CREATE TABLE processcompleted (grnpid int, processid int, simid int, qty numeric(18,2), rate numeric(18,2));

-- SM-003 has no sales order; SM-000 is dated before 01/04/2026.
INSERT INTO simulationm VALUES (1, 'SM-001', '2026-04-01 08:30'), (2, 'SM-002', '2026-05-15 14:00'),
    (3, 'SM-003', '2026-06-10 09:15'), (4, 'SM-000', '2026-03-31 23:00');
INSERT INTO simulationt VALUES (1, 100, 4, 20), (1, 101, 2, 20), (2, 102, 3, 21), (3, 103, 5, NULL), (4, 100, 1, 20);
INSERT INTO planningt VALUES (20, 10, 100), (20, 10, 101), (21, 11, 102);
INSERT INTO mktsalesorderm VALUES (10, 1), (11, 2);
INSERT INTO mktsalesordert VALUES (10, 100, 250), (10, 100, 240), (10, 101, 80.50), (11, 102, 1200);
INSERT INTO party VALUES (1, 'Acme Fabrication'), (2, 'Birla Panels');

INSERT INTO status VALUES (1, 'IH'), (2, 'Str'), (3, 'Bog'), (4, 'BOF'), (5, 'POWDER'), (6, 'Component');
INSERT INTO item VALUES (200, 1, 1), (201, 6, 1), (202, 2, 1), (203, 3, 1), (204, 4, 1), (205, 5, 1), (206, 2, 7);
INSERT INTO rsgroup VALUES (1, 1), (7, 2);
INSERT INTO simulationb VALUES (1, 200), (1, 201), (1, 202), (1, 203), (2, 200), (2, 204);

-- Issues: store 4 with an item of group 2 is a sheet issue; ITId 4 has no GRN and takes its own rate.
INSERT INTO invgrnt VALUES (300, 205, 12.50), (301, 200, 40), (302, 206, 95);
INSERT INTO invissuem VALUES (400, 4), (401, 2);
INSERT INTO invissuet VALUES (1, 401, 200, 3, 38, 301, 1), (2, 401, 205, 2.5, 12, 300, 1), (3, 400, 206, 4, 90, 302, 1),
    (4, 400, 206, 1, 90, NULL, 2), (5, 401, 202, 6, 15, NULL, 2);

-- Bending (mpid 4) and assembly (process 65) through GRN processes; welding (mpid 5) directly.
INSERT INTO process VALUES (1, 4), (65, 7), (5, 5);
INSERT INTO grnprocess VALUES (500, 1, 3), (501, 65, 1);
INSERT INTO processcompleted VALUES (500, NULL, 1, 10, 2.50), (501, NULL, 1, 2, 40), (NULL, 5, 1, 6, 7.25), (NULL, 5, 2, 1, 7.25);
