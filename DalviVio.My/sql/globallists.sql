-- Tables of the workflow server's database that DalviVio.My.Integration.GlobalLists reads.
-- A global list is a row of wflist, with up to 20 columns (FIELDn_NAME, FIELDn_TYPE: TEXT,
-- NUMERIC or DATE), and its items in WFLIST_ITEMS, one row per DISP_ORDER and LANGUAGE
-- ('default', a language such as 'fr' or a culture such as 'fr-CA'). A list with a
-- CONNECTION_MODE of 'select' or 'string' reads its items with SELECT_COMMAND instead.

CREATE TABLE wfparticipant (
    ID_PARTICIPANT integer PRIMARY KEY,
    NAME varchar(100) NOT NULL
);

CREATE TABLE users (
    ID_USER integer PRIMARY KEY,
    USERNAME varchar(100) NOT NULL
);

CREATE TABLE wflist (
    ID_LIST integer PRIMARY KEY,
    NAME varchar(100) NOT NULL UNIQUE,
    ID_PARTICIPANT integer REFERENCES wfparticipant (ID_PARTICIPANT),
    ID_USER_UPDATE integer REFERENCES users (ID_USER),
    NB_ITEMS integer NOT NULL DEFAULT 0,
    FIELD1_NAME varchar(100), FIELD1_TYPE varchar(10),
    FIELD2_NAME varchar(100), FIELD2_TYPE varchar(10),
    FIELD3_NAME varchar(100), FIELD3_TYPE varchar(10),
    FIELD4_NAME varchar(100), FIELD4_TYPE varchar(10),
    FIELD5_NAME varchar(100), FIELD5_TYPE varchar(10),
    FIELD6_NAME varchar(100), FIELD6_TYPE varchar(10),
    FIELD7_NAME varchar(100), FIELD7_TYPE varchar(10),
    FIELD8_NAME varchar(100), FIELD8_TYPE varchar(10),
    FIELD9_NAME varchar(100), FIELD9_TYPE varchar(10),
    FIELD10_NAME varchar(100), FIELD10_TYPE varchar(10),
    FIELD11_NAME varchar(100), FIELD11_TYPE varchar(10),
    FIELD12_NAME varchar(100), FIELD12_TYPE varchar(10),
    FIELD13_NAME varchar(100), FIELD13_TYPE varchar(10),
    FIELD14_NAME varchar(100), FIELD14_TYPE varchar(10),
    FIELD15_NAME varchar(100), FIELD15_TYPE varchar(10),
    FIELD16_NAME varchar(100), FIELD16_TYPE varchar(10),
    FIELD17_NAME varchar(100), FIELD17_TYPE varchar(10),
    FIELD18_NAME varchar(100), FIELD18_TYPE varchar(10),
    FIELD19_NAME varchar(100), FIELD19_TYPE varchar(10),
    FIELD20_NAME varchar(100), FIELD20_TYPE varchar(10),
    CONNECTION_MODE varchar(10),
    CONNECTION_NAME varchar(100),
    CONNECTION_STRING varchar(1000),
    PROVIDER_NAME varchar(100),
    SELECT_COMMAND varchar(4000)
);

CREATE TABLE WFLIST_ITEMS (
    ID_LIST integer NOT NULL REFERENCES wflist (ID_LIST),
    DISP_ORDER integer NOT NULL,
    LANGUAGE varchar(10) NOT NULL DEFAULT 'default',
    FIELD1_TEXT varchar(1000), FIELD1_NUMERIC numeric, FIELD1_DATE timestamp,
    FIELD2_TEXT varchar(1000), FIELD2_NUMERIC numeric, FIELD2_DATE timestamp,
    FIELD3_TEXT varchar(1000), FIELD3_NUMERIC numeric, FIELD3_DATE timestamp,
    FIELD4_TEXT varchar(1000), FIELD4_NUMERIC numeric, FIELD4_DATE timestamp,
    FIELD5_TEXT varchar(1000), FIELD5_NUMERIC numeric, FIELD5_DATE timestamp,
    FIELD6_TEXT varchar(1000), FIELD6_NUMERIC numeric, FIELD6_DATE timestamp,
    FIELD7_TEXT varchar(1000), FIELD7_NUMERIC numeric, FIELD7_DATE timestamp,
    FIELD8_TEXT varchar(1000), FIELD8_NUMERIC numeric, FIELD8_DATE timestamp,
    FIELD9_TEXT varchar(1000), FIELD9_NUMERIC numeric, FIELD9_DATE timestamp,
    FIELD10_TEXT varchar(1000), FIELD10_NUMERIC numeric, FIELD10_DATE timestamp,
    FIELD11_TEXT varchar(1000), FIELD11_NUMERIC numeric, FIELD11_DATE timestamp,
    FIELD12_TEXT varchar(1000), FIELD12_NUMERIC numeric, FIELD12_DATE timestamp,
    FIELD13_TEXT varchar(1000), FIELD13_NUMERIC numeric, FIELD13_DATE timestamp,
    FIELD14_TEXT varchar(1000), FIELD14_NUMERIC numeric, FIELD14_DATE timestamp,
    FIELD15_TEXT varchar(1000), FIELD15_NUMERIC numeric, FIELD15_DATE timestamp,
    FIELD16_TEXT varchar(1000), FIELD16_NUMERIC numeric, FIELD16_DATE timestamp,
    FIELD17_TEXT varchar(1000), FIELD17_NUMERIC numeric, FIELD17_DATE timestamp,
    FIELD18_TEXT varchar(1000), FIELD18_NUMERIC numeric, FIELD18_DATE timestamp,
    FIELD19_TEXT varchar(1000), FIELD19_NUMERIC numeric, FIELD19_DATE timestamp,
    FIELD20_TEXT varchar(1000), FIELD20_NUMERIC numeric, FIELD20_DATE timestamp,
    PRIMARY KEY (ID_LIST, DISP_ORDER, LANGUAGE)
);
