-- The example's global list, in English (default) and French.
INSERT INTO wflist (ID_LIST, NAME, NB_ITEMS, FIELD1_NAME, FIELD1_TYPE, FIELD2_NAME, FIELD2_TYPE)
VALUES (1, 'ExampleCountries', 3, 'Code', 'TEXT', 'Name', 'TEXT');

INSERT INTO WFLIST_ITEMS (ID_LIST, DISP_ORDER, LANGUAGE, FIELD1_TEXT, FIELD2_TEXT) VALUES
    (1, 1, 'default', 'DE', 'Germany'),
    (1, 1, 'fr', 'DE', 'Allemagne'),
    (1, 2, 'default', 'CA', 'Canada'),
    (1, 2, 'fr', 'CA', 'Canada'),
    (1, 3, 'default', 'ES', 'Spain'),
    (1, 3, 'fr', 'ES', 'Espagne');
