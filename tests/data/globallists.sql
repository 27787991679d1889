-- The tests' own global lists (ids 100 and up), loaded over DalviVio.My/sql/globallists.sql.
INSERT INTO wfparticipant VALUES (100, 'Tests');
INSERT INTO users VALUES (100, 'tester');

INSERT INTO wflist (ID_LIST, NAME, ID_PARTICIPANT, ID_USER_UPDATE, NB_ITEMS,
    FIELD1_NAME, FIELD1_TYPE, FIELD2_NAME, FIELD2_TYPE, FIELD3_NAME, FIELD3_TYPE,
    FIELD4_NAME, FIELD4_TYPE, FIELD5_NAME, FIELD5_TYPE)
VALUES (101, 'TestCountries', 100, 100, 3, 'Code', 'TEXT', 'Name', 'TEXT', 'Population', 'NUMERIC',
    'Founded', 'DATE', 'Rank', 'NUMERIC');

INSERT INTO WFLIST_ITEMS (ID_LIST, DISP_ORDER, LANGUAGE, FIELD1_TEXT, FIELD2_TEXT, FIELD3_NUMERIC, FIELD4_DATE, FIELD5_NUMERIC) VALUES
    (101, 1, 'default', 'CA', 'Canada', 38.2, '1867-07-01', 1),
    (101, 1, 'fr-CA', 'CA', 'Canada (fr-CA)', 38.2, '1867-07-01', 1),
    (101, 1, 'fr', 'CA', 'Canada (fr)', 38.2, '1867-07-01', 1),
    (101, 2, 'fr', 'FR', 'France (fr)', 68.1, '1792-09-22', 2),
    (101, 2, 'default', 'FR', 'France', 68.1, '1792-09-22', 2),
    (101, 3, 'default', 'JP', 'Japan', 125.7, '1947-05-03', 3);

CREATE TABLE test_countries (code varchar(2), name varchar(100));
INSERT INTO test_countries VALUES ('CA', 'Canada'), ('FR', 'France');

INSERT INTO wflist (ID_LIST, NAME, CONNECTION_MODE, CONNECTION_NAME, CONNECTION_STRING, PROVIDER_NAME, SELECT_COMMAND) VALUES
    (102, 'TestBoundByName', 'select', 'ListSource', NULL, NULL, 'SELECT code, name FROM test_countries ORDER BY code'),
    (103, 'TestBoundByString', 'string', NULL, 'Host=localhost;Database=dalviviomy;Username=dalviviomy;Password=dalviviomy', 'Npgsql', 'select (code), name from test_countries order by code'),
    (104, 'TestBoundDelete', 'select', 'ListSource', NULL, NULL, 'DELETE FROM test_countries'),
    (105, 'TestBoundSemicolon', 'select', 'ListSource', NULL, NULL, 'SELECT code FROM test_countries; DELETE FROM test_countries');
