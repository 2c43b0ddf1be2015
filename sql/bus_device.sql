-- Devices and their SM4 keys, read and written by SM4Utils.
-- valid = '1' marks the row whose secret_key (32 hex digits) is the device's key.
CREATE TABLE IF NOT EXISTS bus_device (
    id BIGINT NOT NULL AUTO_INCREMENT,
    devcode VARCHAR(32) NOT NULL,
    valid CHAR(1) NOT NULL DEFAULT '1',
    secret_key VARCHAR(32) NULL,
    PRIMARY KEY (id)
) ENGINE = InnoDB DEFAULT CHARSET = utf8mb4;
