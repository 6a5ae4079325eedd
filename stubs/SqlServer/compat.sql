-- Stand-in for SQL Server: the catalog views and functions of SQL Server that the Lists controller
-- asks for, over PostgreSQL's catalogs (user objects only). The stand-in installs them into each
-- database it opens and into template1, and puts schema sys on the search path.
CREATE SCHEMA IF NOT EXISTS sys;

CREATE OR REPLACE VIEW sys.sysdatabases AS
    SELECT datname::text AS name, oid::int AS dbid FROM pg_database WHERE NOT datistemplate;

CREATE OR REPLACE FUNCTION sys.has_dbaccess(db text) RETURNS int
    LANGUAGE sql STABLE AS $$ SELECT has_database_privilege(db, 'CONNECT')::int $$;

CREATE OR REPLACE FUNCTION sys.stuff(s text, start int, length int, replacement text) RETURNS text
    LANGUAGE sql IMMUTABLE AS $$ SELECT overlay(s PLACING replacement FROM start FOR length) $$;

DO $$ BEGIN
    IF NOT EXISTS (SELECT FROM pg_operator WHERE oprname = '+' AND oprleft = 'text'::regtype AND oprright = 'text'::regtype) THEN
        CREATE OPERATOR sys.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
    END IF;
END $$;

CREATE OR REPLACE VIEW sys.schemas AS
    SELECT oid::int AS schema_id, nspname::text AS name FROM pg_namespace
     WHERE nspname NOT IN ('pg_catalog', 'information_schema', 'sys') AND nspname NOT LIKE 'pg\_to%' AND nspname NOT LIKE 'pg\_temp%';

CREATE OR REPLACE VIEW sys.objects AS
    SELECT c.oid::int AS object_id, c.relname::text AS name, c.relnamespace::int AS schema_id,
           CASE c.relkind WHEN 'v' THEN 'V' ELSE 'U' END AS type,
           CASE c.relkind WHEN 'v' THEN 'VIEW' ELSE 'USER_TABLE' END AS type_desc
      FROM pg_class c WHERE c.relkind IN ('r', 'p', 'v') AND c.relnamespace::int IN (SELECT schema_id FROM sys.schemas)
    UNION ALL
    SELECT p.oid::int, p.proname::text, p.pronamespace::int,
           CASE WHEN p.prokind = 'p' THEN 'P' WHEN p.proretset THEN 'TF' ELSE 'FN' END,
           CASE WHEN p.prokind = 'p' THEN 'SQL_STORED_PROCEDURE' WHEN p.proretset THEN 'SQL_TABLE_VALUED_FUNCTION' ELSE 'SQL_SCALAR_FUNCTION' END
      FROM pg_proc p WHERE p.prokind IN ('f', 'p') AND p.pronamespace::int IN (SELECT schema_id FROM sys.schemas);

CREATE OR REPLACE VIEW sys.parameters AS
    SELECT p.oid::int AS object_id, '@' || a.name AS name, a.type::int AS user_type_id,
           (coalesce(a.mode, 'i') IN ('o', 'b'))::int AS is_output
      FROM pg_proc p, unnest(coalesce(p.proallargtypes, p.proargtypes::oid[]), p.proargnames, p.proargmodes) AS a(type, name, mode)
     WHERE coalesce(a.mode, 'i') <> 't' AND p.pronamespace::int IN (SELECT schema_id FROM sys.schemas);

CREATE OR REPLACE VIEW sys.types AS
    SELECT oid::int AS user_type_id, typname::text AS name FROM pg_type;
