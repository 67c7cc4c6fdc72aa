-- Schema of the experiment results database: the tables and stored procedures that DbMySql calls.
-- Loaded by setup.sh; it may be loaded again (tables are kept, procedures replaced).

CREATE TABLE IF NOT EXISTS tab_experiment (
    exp_id          INT AUTO_INCREMENT PRIMARY KEY,
    exp_name        VARCHAR(255) NOT NULL,
    exp_notes       TEXT,
    exp_protocol    TEXT,
    exp_responsible VARCHAR(255),
    exp_start_date  DATETIME NOT NULL,
    exp_stop_date   DATETIME NULL,
    exp_ending      VARCHAR(32) NULL
);

CREATE TABLE IF NOT EXISTS tab_round (
    round_id             INT AUTO_INCREMENT PRIMARY KEY,
    round_idf_experiment INT NOT NULL REFERENCES tab_experiment (exp_id),
    round_order          INT NOT NULL,
    round_protocol       TEXT,
    round_start_date     DATETIME NOT NULL,
    round_stop_date      DATETIME NULL,
    round_ending         VARCHAR(32) NULL
);

-- Trays and their plant mapping are registered by another system.
CREATE TABLE IF NOT EXISTS tab_tray (
    tray_id              INT AUTO_INCREMENT PRIMARY KEY,
    tray_barcode         VARCHAR(64) NOT NULL,
    tray_registered_from DATETIME NOT NULL,
    tray_registered_to   DATETIME NULL  -- NULL: still registered
);

CREATE TABLE IF NOT EXISTS tab_plant_mapping (
    pm_id       INT AUTO_INCREMENT PRIMARY KEY,
    pm_idf_tray INT NOT NULL REFERENCES tab_tray (tray_id),
    pm_area     VARCHAR(64) NOT NULL
);

CREATE TABLE IF NOT EXISTS tab_fc_settings (
    fcs_id        INT AUTO_INCREMENT PRIMARY KEY,
    fcs_protocol  TEXT,
    fcs_elevation SMALLINT
);

CREATE TABLE IF NOT EXISTS tab_fc_measure (
    fcm_id           INT AUTO_INCREMENT PRIMARY KEY,
    fcm_idf_round    INT NOT NULL REFERENCES tab_round (round_id),
    fcm_idf_tray     INT NOT NULL REFERENCES tab_tray (tray_id),
    fcm_idf_settings INT NOT NULL REFERENCES tab_fc_settings (fcs_id),
    fcm_date         DATETIME NOT NULL,
    fcm_end_flag     SMALLINT,
    fcm_tar_path     VARCHAR(1024)
);

CREATE TABLE IF NOT EXISTS tab_rgb_measure (
    rgbm_id           INT AUTO_INCREMENT PRIMARY KEY,
    rgbm_idf_round    INT NOT NULL REFERENCES tab_round (round_id),
    rgbm_idf_tray     INT NOT NULL REFERENCES tab_tray (tray_id),
    rgbm_cam_id       INT NOT NULL,
    rgbm_date         DATETIME NOT NULL,
    rgbm_img_path     VARCHAR(1024),
    rgbm_picture_size INT,
    rgbm_picture      LONGBLOB
);

CREATE TABLE IF NOT EXISTS tab_rgb_img_thumbnail (
    rgbit_idf_measure INT PRIMARY KEY REFERENCES tab_rgb_measure (rgbm_id),
    rgbit_thumbnail   MEDIUMBLOB
);

CREATE TABLE IF NOT EXISTS tab_rgb_analyse (
    rgba_id          INT AUTO_INCREMENT PRIMARY KEY,
    rgba_idf_measure INT NOT NULL REFERENCES tab_rgb_measure (rgbm_id),
    rgba_center_x    INT,
    rgba_center_y    INT,
    rgba_mask_path   VARCHAR(1024),
    rgba_mask        LONGBLOB
);

CREATE TABLE IF NOT EXISTS tab_fc_plant_analyse (
    fcpa_idf_measure INT NOT NULL REFERENCES tab_fc_measure (fcm_id),
    fcpa_idf_mapping INT NOT NULL REFERENCES tab_plant_mapping (pm_id),
    fcpa_name        VARCHAR(64) NOT NULL,
    fcpa_value       DOUBLE
);

CREATE TABLE IF NOT EXISTS tab_rgb_plant_analyse (
    rgbpa_idf_measure INT NOT NULL REFERENCES tab_rgb_measure (rgbm_id),
    rgbpa_idf_mapping INT NOT NULL REFERENCES tab_plant_mapping (pm_id),
    rgbpa_name        VARCHAR(64) NOT NULL,
    rgbpa_value       DOUBLE
);

DELIMITER //

-- The procedures that create a row answer its id as a signed INT.
CREATE OR REPLACE PROCEDURE Experiment_Create(p_name VARCHAR(255), p_notes TEXT, p_protocol TEXT, p_responsible VARCHAR(255), p_start_date DATETIME)
BEGIN
    DECLARE new_id INT;
    INSERT INTO tab_experiment (exp_name, exp_notes, exp_protocol, exp_responsible, exp_start_date)
        VALUES (p_name, p_notes, p_protocol, p_responsible, p_start_date);
    SET new_id = LAST_INSERT_ID();
    SELECT new_id AS id;
END //

CREATE OR REPLACE PROCEDURE Experiment_Store(p_name VARCHAR(255), p_notes TEXT, p_protocol TEXT, p_responsible VARCHAR(255), p_start_date DATETIME, p_stop_date DATETIME, p_ending VARCHAR(32))
BEGIN
    DECLARE new_id INT;
    INSERT INTO tab_experiment (exp_name, exp_notes, exp_protocol, exp_responsible, exp_start_date, exp_stop_date, exp_ending)
        VALUES (p_name, p_notes, p_protocol, p_responsible, p_start_date, p_stop_date, p_ending);
    SET new_id = LAST_INSERT_ID();
    SELECT new_id AS id;
END //

CREATE OR REPLACE PROCEDURE Round_Create(p_exp_id INT, p_start_date DATETIME, p_order INT, p_protocol TEXT)
BEGIN
    DECLARE new_id INT;
    INSERT INTO tab_round (round_idf_experiment, round_start_date, round_order, round_protocol)
        VALUES (p_exp_id, p_start_date, p_order, p_protocol);
    SET new_id = LAST_INSERT_ID();
    SELECT new_id AS id;
END //

-- One row with the id of the tray registered under the barcode at the date (NULL when none),
-- then the plant mapping (id, area) of that tray.
CREATE OR REPLACE PROCEDURE TrayInfo_Load(p_barcode VARCHAR(64), p_date DATETIME)
BEGIN
    DECLARE tray INT;
    SET tray = (SELECT tray_id FROM tab_tray
                WHERE tray_barcode = p_barcode AND tray_registered_from <= p_date
                  AND (tray_registered_to IS NULL OR tray_registered_to >= p_date)
                LIMIT 1);
    SELECT tray AS trayId;
    SELECT pm_id AS id, pm_area AS area FROM tab_plant_mapping WHERE pm_idf_tray = tray;
END //

CREATE OR REPLACE PROCEDURE Fc_StoreSettings(p_protocol TEXT, p_elevation SMALLINT)
BEGIN
    DECLARE new_id INT;
    INSERT INTO tab_fc_settings (fcs_protocol, fcs_elevation) VALUES (p_protocol, p_elevation);
    SET new_id = LAST_INSERT_ID();
    SELECT new_id AS id;
END //

CREATE OR REPLACE PROCEDURE Fc_StoreMeasure(p_round_id INT, p_tray_id INT, p_settings_id INT, p_date DATETIME, p_end_flag SMALLINT, p_tar_path VARCHAR(1024))
BEGIN
    DECLARE new_id INT;
    INSERT INTO tab_fc_measure (fcm_idf_round, fcm_idf_tray, fcm_idf_settings, fcm_date, fcm_end_flag, fcm_tar_path)
        VALUES (p_round_id, p_tray_id, p_settings_id, p_date, p_end_flag, p_tar_path);
    SET new_id = LAST_INSERT_ID();
    SELECT new_id AS id;
END //

CREATE OR REPLACE PROCEDURE Fc_StorePlantAnalyseValue(p_measure_id INT, p_mapping_id INT, p_name VARCHAR(64), p_value DOUBLE)
BEGIN
    INSERT INTO tab_fc_plant_analyse (fcpa_idf_measure, fcpa_idf_mapping, fcpa_name, fcpa_value)
        VALUES (p_measure_id, p_mapping_id, p_name, p_value);
END //

CREATE OR REPLACE PROCEDURE Rgb_StoreMeasure(p_round_id INT, p_tray_id INT, p_cam_id INT, p_date DATETIME, p_img_path VARCHAR(1024), p_picture_size INT, p_picture LONGBLOB)
BEGIN
    DECLARE new_id INT;
    INSERT INTO tab_rgb_measure (rgbm_idf_round, rgbm_idf_tray, rgbm_cam_id, rgbm_date, rgbm_img_path, rgbm_picture_size, rgbm_picture)
        VALUES (p_round_id, p_tray_id, p_cam_id, p_date, p_img_path, p_picture_size, p_picture);
    SET new_id = LAST_INSERT_ID();
    SELECT new_id AS id;
END //

CREATE OR REPLACE PROCEDURE Rgb_StoreAnalyse(p_measure_id INT, p_center_x INT, p_center_y INT, p_mask_path VARCHAR(1024), p_mask LONGBLOB)
BEGIN
    INSERT INTO tab_rgb_analyse (rgba_idf_measure, rgba_center_x, rgba_center_y, rgba_mask_path, rgba_mask)
        VALUES (p_measure_id, p_center_x, p_center_y, p_mask_path, p_mask);
END //

CREATE OR REPLACE PROCEDURE Rgb_StorePlantAnalyseValue(p_measure_id INT, p_mapping_id INT, p_name VARCHAR(64), p_value DOUBLE)
BEGIN
    INSERT INTO tab_rgb_plant_analyse (rgbpa_idf_measure, rgbpa_idf_mapping, rgbpa_name, rgbpa_value)
        VALUES (p_measure_id, p_mapping_id, p_name, p_value);
END //

DELIMITER ;
