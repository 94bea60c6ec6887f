-- Sample data for the README example and the tests (load after schema.sql).
-- Tester "tester", password "tester": password = upper-case hex SHA-512 of 'tester' + salt.
-- The FTP account ftpuser/ftppass is the one stubs/services.sh gives the local FTP server; the
-- password is stored as setFtpPass stores it: AES-128-CBC, with its key and IV, all in Base64.

INSERT INTO aux_test_type (id, type) VALUES (0, 'mixed'), (1, 'watch'), (2, 'click');

INSERT INTO aux_test_status (id, name) VALUES (0, 'new'), (1, 'ready'), (2, 'ready to upload'), (3, 'done');

INSERT INTO tester (username, password, salt, ftp_user, ftp_pass, ftp_key, ftp_salt, insight_code, aux_user_type_id, app_language,
                    aux_panel_id, panel_link, speedster_link, survey_args, tester_browser)
VALUES ('tester',
        'C23038849BA368AEC7E408565144B8A2BC90CD3194D8EFC3D3752449B3DE9EBC88909C3E04422AD483D77E5F5891FDB3A089D54E6252BB6E05D2C2DD3C9A5DB6',
        'k3Yq9sPz', 'ftpuser', 'Ch8ShGlBKMmkzKs/a3WdHg==', 'R9RgjgL9lMEJk2nHYjYYHg==', 'S+idQ46B8yZMgVnMeWmPFg==',
        'SAMPLE-INSIGHT', 0, 'default',
        1, 'http://127.0.0.1:8088/panel.html', 'http://127.0.0.1:8088/speedster.html',
        'webtaskRecUser=recorder&webtaskRecPass=recorder', 'firefox');

-- A tester with no tests yet (password "tester" too).
INSERT INTO tester (username, password, salt, ftp_user, insight_code)
SELECT 'newcomer', password, salt, ftp_user, insight_code FROM tester WHERE username = 'tester';

INSERT INTO test (id, name, aux_test_type_id, duration, test_path, version, description) VALUES
    (1, 'Sample', 0, '15 min', 'tests/sample.zip', '1.0', 'Sample test with one step of every type'),
    (2, 'Ready', 1, '10 min', 'tests/sample.zip', '1.0', 'A test already downloaded'),
    (3, 'Done', 2, '5 min', 'tests/sample.zip', '1.0', 'A test already done'),
    (4, 'Expired', 0, '5 min', 'tests/sample.zip', '1.0', 'A test past its deadline');

INSERT INTO tester_has_test (tester_username, test_id, aux_test_status_id, deadline) VALUES
    ('tester', 1, 0, DATE(NOW() + INTERVAL 1 YEAR) + INTERVAL 86399 SECOND),
    ('tester', 2, 1, DATE(NOW() + INTERVAL 1 YEAR) + INTERVAL 86399 SECOND),
    ('tester', 3, 3, DATE(NOW() + INTERVAL 1 YEAR) + INTERVAL 86399 SECOND),
    ('tester', 4, 0, DATE(NOW() - INTERVAL 1 DAY));

-- Stimuli of the sample test; the ids are the "id" attributes of its watch, click and web task items.
INSERT INTO stimuli (id, name, src_path, url) VALUES
    (1, 'watch_1', 'stimuli/watch_1.jpg', ''),
    (2, 'click_1', 'stimuli/click_1.jpg', ''),
    (3, 'web_1', '', 'http://127.0.0.1:8088/web.html');

INSERT INTO test_has_stimuli (test_id, stimuli_id, task_name) VALUES (1, 1, 'watch'), (1, 2, 'click'), (1, 3, 'web');

INSERT INTO tester_has_stimuli (tester_username, stimuli_id) VALUES ('tester', 1), ('tester', 2), ('tester', 3);

-- The other stimuli of the sample test (stubs/sample-test/test.xml): the second click screen, the
-- video, the second web page and the web recorder page.
INSERT INTO stimuli (id, name, src_path, url) VALUES
    (4, 'click_2', 'stimuli/click_2.jpg', ''),
    (5, 'video_1', 'stimuli/video_1.avi', ''),
    (6, 'web_2', '', 'http://127.0.0.1:8088/sample/page2.html'),
    (7, 'webrec_1', '', 'http://127.0.0.1:8088/sample/page2.html');

INSERT INTO test_has_stimuli (test_id, stimuli_id, task_name) VALUES (1, 4, 'click'), (1, 5, 'video'), (1, 6, 'web'), (1, 7, 'webrec');

INSERT INTO tester_has_stimuli (tester_username, stimuli_id) VALUES ('tester', 4), ('tester', 5), ('tester', 6), ('tester', 7);
