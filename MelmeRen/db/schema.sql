-- MariaDB schema of every table and column that the SQL in src/DatabaseConnector.cs names.
-- The server behind db_connector runs that SQL as it is sent.

CREATE TABLE tester (
    username VARCHAR(64) NOT NULL PRIMARY KEY,
    password VARCHAR(128) NOT NULL,              -- upper-case hex SHA-512 of password + salt
    salt VARCHAR(64) NOT NULL,
    ftp_user VARCHAR(64) NULL,
    ftp_pass VARCHAR(255) NULL,
    ftp_key VARCHAR(255) NULL,
    ftp_salt VARCHAR(255) NULL,
    insight_code VARCHAR(64) NOT NULL DEFAULT '',
    aux_user_type_id INT NOT NULL DEFAULT 0,     -- 0 basic, 1 live, 2 super user
    app_language VARCHAR(16) NOT NULL DEFAULT 'default',
    aux_panel_id INT NOT NULL DEFAULT 0,
    panel_link VARCHAR(255) NOT NULL DEFAULT '',
    speedster_link VARCHAR(255) NOT NULL DEFAULT '',
    survey_args VARCHAR(255) NULL,               -- e.g. webtaskRecUser=u&webtaskRecPass=p
    tester_browser VARCHAR(255) NULL,
    total_tests_done INT NOT NULL DEFAULT 0,
    pt_login_failed_count INT NOT NULL DEFAULT 0,
    pt_last_login DATETIME NULL,
    archived TINYINT NOT NULL DEFAULT 0
);

CREATE TABLE aux_test_type (
    id INT NOT NULL PRIMARY KEY,
    type VARCHAR(64) NOT NULL
);

CREATE TABLE aux_test_status (
    id INT NOT NULL PRIMARY KEY,
    name VARCHAR(64) NOT NULL
);

CREATE TABLE test (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    name VARCHAR(255) NOT NULL,
    aux_test_type_id INT NOT NULL DEFAULT 0,
    duration VARCHAR(32) NOT NULL DEFAULT '',
    test_path VARCHAR(255) NOT NULL,             -- archive path below ftp_path
    version VARCHAR(32) NOT NULL DEFAULT '',
    description TEXT NULL,
    archived TINYINT NOT NULL DEFAULT 0
);

CREATE TABLE `group` (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY
);

CREATE TABLE tester_has_test (
    tester_username VARCHAR(64) NOT NULL,
    test_id INT NOT NULL,
    aux_test_status_id INT NOT NULL DEFAULT 0,   -- 0 new, 1 ready, 2 ready to upload, 3 done
    deadline DATETIME NOT NULL,
    attempt_count INT NOT NULL DEFAULT 0,
    current_task VARCHAR(255) NOT NULL DEFAULT '',
    start_date DATETIME NULL,
    end_date DATETIME NULL,
    results_path VARCHAR(255) NULL,
    speedster TINYINT NOT NULL DEFAULT 0,
    credit_count INT NOT NULL DEFAULT 0,
    group_id INT NULL,
    PRIMARY KEY (tester_username, test_id)
);

CREATE TABLE stimuli (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    name VARCHAR(255) NOT NULL,
    src_path VARCHAR(255) NOT NULL DEFAULT '',
    url VARCHAR(1024) NOT NULL DEFAULT '',
    freebrowsing_generated TINYINT NOT NULL DEFAULT 0,
    aux_stimuli_type_id INT NOT NULL DEFAULT 0,
    aux_stimuli_status_id INT NOT NULL DEFAULT 0,
    archived TINYINT NOT NULL DEFAULT 0
);

CREATE TABLE test_has_stimuli (
    test_id INT NOT NULL,
    stimuli_id INT NOT NULL,
    task_name VARCHAR(255) NOT NULL DEFAULT '',
    PRIMARY KEY (test_id, stimuli_id)
);

CREATE TABLE group_has_stimuli (
    group_id INT NOT NULL,
    stimuli_id INT NOT NULL,
    PRIMARY KEY (group_id, stimuli_id)
);

CREATE TABLE tester_has_stimuli (
    tester_username VARCHAR(64) NOT NULL,
    stimuli_id INT NOT NULL,
    aux_stimuli_usability_id INT NOT NULL DEFAULT 0,
    stimuli_results_path VARCHAR(1024) NOT NULL DEFAULT '',
    stimuli_corrected_results_path VARCHAR(1024) NOT NULL DEFAULT '',
    ordinal_no INT NOT NULL DEFAULT 0,
    KEY (tester_username, stimuli_id)
);
