-- The app database of the LoginNProfile jobs (appSettings "conn"), for PostgreSQL behind the SQL Server
-- stand-in. Each SPR_ procedure is a function whose parameters carry the names that the controllers send;
-- it returns its result set as a refcursor, and no row on failure. start.sh loads this file into CQL.

CREATE TABLE IF NOT EXISTS m_user (
    userm_id serial PRIMARY KEY,
    userm_fname text,
    userm_mname text,
    userm_lname text,
    userm_mobilenum text,
    userm_emailid text NOT NULL UNIQUE,
    userm_password text
);

CREATE TABLE IF NOT EXISTS m_user_subscription (
    usersubmc1_id serial PRIMARY KEY,
    usersubmc1_userm_id int NOT NULL REFERENCES m_user,
    usersubmc1_startdate timestamp,
    usersubmc1_enddate timestamp
);

CREATE TABLE IF NOT EXISTS m_user_verification (
    uservrimc2_userm_id int NOT NULL REFERENCES m_user,
    uservrimc2_code_for int NOT NULL,
    uservrimc2_code text,
    PRIMARY KEY (uservrimc2_userm_id, uservrimc2_code_for)
);

CREATE TABLE IF NOT EXISTS m_user_connection (
    id serial PRIMARY KEY,
    userm_id int NOT NULL REFERENCES m_user,
    host text,
    name text,
    port text,
    userdefaultdbname text
);

CREATE TABLE IF NOT EXISTS login_trail (
    loginxp_id bigserial PRIMARY KEY,
    loginxp_userm_id bigint NOT NULL REFERENCES m_user,
    loginxp_imei_no text,
    loginxp_login_time timestamp NOT NULL,
    loginxp_logout_time timestamp
);

-- The user's row as the procedures return it.
CREATE OR REPLACE VIEW user_row AS
    SELECT 'success'::text AS status, userm_id AS "USERm_ID", userm_fname AS "USERm_FName", userm_mname AS "USERm_MName",
           userm_lname AS "USERm_LName", userm_mobilenum AS "USERm_MobileNum", userm_emailid AS "USERm_EmailID"
      FROM m_user;

CREATE OR REPLACE FUNCTION spr_iu_m_user(
    flag text DEFAULT NULL, userm_id int DEFAULT NULL, userm_fname text DEFAULT NULL, userm_mname text DEFAULT NULL,
    userm_lname text DEFAULT NULL, userm_mobilenum text DEFAULT NULL, userm_emailid text DEFAULT NULL,
    userm_password text DEFAULT NULL, usersubmc1_startdate timestamp DEFAULT NULL, usersubmc1_enddate timestamp DEFAULT NULL,
    uservrimc2_code text DEFAULT NULL, uservrimc2_code_for int DEFAULT NULL,
    host text DEFAULT NULL, name text DEFAULT NULL, port text DEFAULT NULL, userdefaultdbname text DEFAULT NULL)
RETURNS SETOF refcursor LANGUAGE plpgsql AS $$
#variable_conflict use_variable
DECLARE
    result refcursor;
    new_id int;
BEGIN
    IF flag = 'INSERT' THEN
        IF EXISTS (SELECT FROM m_user u WHERE u.userm_emailid = userm_emailid) THEN
            RETURN;
        END IF;
        INSERT INTO m_user (userm_fname, userm_mname, userm_lname, userm_mobilenum, userm_emailid, userm_password)
            VALUES (userm_fname, userm_mname, userm_lname, userm_mobilenum, userm_emailid, userm_password)
            RETURNING m_user.userm_id INTO new_id;
        INSERT INTO m_user_subscription (usersubmc1_userm_id, usersubmc1_startdate, usersubmc1_enddate)
            VALUES (new_id, usersubmc1_startdate, usersubmc1_enddate);
        INSERT INTO m_user_verification (uservrimc2_userm_id, uservrimc2_code_for, uservrimc2_code)
            VALUES (new_id, uservrimc2_code_for, uservrimc2_code);
        OPEN result FOR SELECT 'success' AS status, new_id AS "USERm_ID";
    ELSIF flag = 'SendVerificationCode' THEN
        SELECT u.userm_id INTO new_id FROM m_user u WHERE u.userm_emailid = userm_emailid;
        IF new_id IS NULL THEN
            RETURN;
        END IF;
        INSERT INTO m_user_verification (uservrimc2_userm_id, uservrimc2_code_for, uservrimc2_code)
            VALUES (new_id, uservrimc2_code_for, uservrimc2_code)
            ON CONFLICT ON CONSTRAINT m_user_verification_pkey DO UPDATE SET uservrimc2_code = EXCLUDED.uservrimc2_code;
        OPEN result FOR SELECT 'success' AS status, userm_emailid AS "USERm_EmailID";
    ELSIF flag = 'VerifyCode' THEN
        OPEN result FOR SELECT 'success' AS status, u.userm_id AS "USERm_ID"
            FROM m_user u JOIN m_user_verification v ON v.uservrimc2_userm_id = u.userm_id
           WHERE u.userm_emailid = userm_emailid AND v.uservrimc2_code_for = uservrimc2_code_for AND v.uservrimc2_code = uservrimc2_code;
    ELSIF flag = 'ForgotPassword' THEN
        UPDATE m_user u SET userm_password = userm_password WHERE u.userm_emailid = userm_emailid;
        IF NOT FOUND THEN
            RETURN;
        END IF;
        OPEN result FOR SELECT 'success' AS status;
    ELSIF flag = 'SaveConnection' THEN
        IF NOT EXISTS (SELECT FROM m_user u WHERE u.userm_id = userm_id) THEN
            RETURN;
        END IF;
        INSERT INTO m_user_connection (userm_id, host, name, port, userdefaultdbname)
            VALUES (userm_id, host, name, port, userdefaultdbname)
            RETURNING m_user_connection.id INTO new_id;
        OPEN result FOR SELECT 'success' AS status, new_id AS "ID";
    ELSIF flag = 'UpdateUser' THEN
        UPDATE m_user u SET userm_fname = userm_fname, userm_mname = userm_mname, userm_lname = userm_lname,
               userm_mobilenum = userm_mobilenum, userm_emailid = userm_emailid
         WHERE u.userm_id = userm_id;
        IF NOT FOUND THEN
            RETURN;
        END IF;
        OPEN result FOR SELECT * FROM user_row r WHERE r."USERm_ID" = userm_id;
    END IF;
    IF result IS NOT NULL THEN
        RETURN NEXT result;
    END IF;
END $$;

CREATE OR REPLACE FUNCTION spr_fe_m_user(flag text DEFAULT NULL, userm_id int DEFAULT NULL)
RETURNS SETOF refcursor LANGUAGE plpgsql AS $$
#variable_conflict use_variable
DECLARE
    result refcursor;
BEGIN
    IF flag = 'GetExsistingConnList' THEN
        OPEN result FOR SELECT 'success' AS status, c.id AS "ID", c.host AS "Host", c.name AS "Name", c.port AS "Port",
                               c.userdefaultdbname AS "UserDefaultDBName"
            FROM m_user_connection c WHERE c.userm_id = userm_id ORDER BY c.id;
        RETURN NEXT result;
    END IF;
END $$;

CREATE OR REPLACE FUNCTION spr_login_logout(flag text DEFAULT NULL, loginid text DEFAULT NULL, password text DEFAULT NULL,
                                            imei_no text DEFAULT NULL)
RETURNS SETOF refcursor LANGUAGE plpgsql AS $$
#variable_conflict use_variable
DECLARE
    result refcursor;
    user_id int;
    login_id bigint;
BEGIN
    IF flag = 'LOGIN' THEN
        SELECT u.userm_id INTO user_id FROM m_user u WHERE u.userm_emailid = loginid AND u.userm_password = password;
        IF user_id IS NULL THEN
            RETURN;
        END IF;
        INSERT INTO login_trail (loginxp_userm_id, loginxp_imei_no, loginxp_login_time)
            VALUES (user_id, imei_no, localtimestamp)
            RETURNING login_trail.loginxp_id INTO login_id;
        OPEN result FOR SELECT r.*, login_id AS "LOGINxp_ID" FROM user_row r WHERE r."USERm_ID" = user_id;
        RETURN NEXT result;
    END IF;
END $$;

-- Closes the user's open logins on that IMEI; loginxp_id is the last one closed, 0 when none was open.
CREATE OR REPLACE FUNCTION spr_iu_login_trail(flag text DEFAULT NULL, loginxp_userm_id bigint DEFAULT NULL,
                                              loginxp_imei_no text DEFAULT NULL, INOUT loginxp_id bigint DEFAULT NULL)
LANGUAGE plpgsql AS $$
#variable_conflict use_variable
BEGIN
    loginxp_id := 0;
    IF flag = 'signout' THEN
        WITH closed AS (
            UPDATE login_trail t SET loginxp_logout_time = localtimestamp
             WHERE t.loginxp_userm_id = loginxp_userm_id AND t.loginxp_imei_no = loginxp_imei_no AND t.loginxp_logout_time IS NULL
            RETURNING t.loginxp_id)
        SELECT coalesce(max(closed.loginxp_id), 0) INTO loginxp_id FROM closed;
    END IF;
END $$;
