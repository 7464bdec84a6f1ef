-- Tables of the OIK database that CimGenerator reads and writes.
-- Column types match the binary COPY of Io/DbWriter.cs exactly (integer = int4, category = int2, uuid[]).

-- Reference tables, seeded by the program at start-up
CREATE TABLE IF NOT EXISTS oik_cim_class (
    id          integer PRIMARY KEY,
    name        varchar,
    category    smallint,
    modus_type  integer,
    is_switch   boolean,
    description text
);

CREATE TABLE IF NOT EXISTS oik_cim_modus_type (
    modus_type   integer PRIMARY KEY,
    cim_class_id integer,
    description  text
);

CREATE TABLE IF NOT EXISTS oik_cim_basevoltage (
    id               uuid PRIMARY KEY,
    modus_key        varchar,
    name             varchar,
    voltage_in_volts integer,
    voltage_flags    integer,
    color            varchar
);

-- CIM model rows
CREATE TABLE IF NOT EXISTS oik_cim_resource (
    id         uuid PRIMARY KEY,
    class_id   integer,
    class_name varchar,
    name       varchar,
    scheme_id  integer
);

CREATE TABLE IF NOT EXISTS oik_cim_substation (
    id                uuid PRIMARY KEY,
    name              varchar,
    scheme_id         integer,
    model_need_update boolean,
    model_timestamp   timestamp
);

CREATE TABLE IF NOT EXISTS oik_cim_voltagelevel (
    id             uuid PRIMARY KEY,
    name           varchar,
    substation_id  uuid,
    basevoltage_id uuid,
    scheme_id      integer
);

CREATE TABLE IF NOT EXISTS oik_cim_equipment (
    id                  uuid PRIMARY KEY,
    class_id            integer,
    category            smallint,
    name                varchar,
    container_id        uuid,
    substation_id       uuid,
    voltagelevel_id     uuid,
    basevoltage_id      uuid,
    voltage_in_volts    integer,
    scheme_id           integer,
    scheme_item_type    integer,
    scheme_item_id      integer,
    scheme_item_subtype integer,
    bay_name            varchar,
    bus_name            varchar,
    aux_terminal_id     uuid,
    terminals           uuid[],
    cnodes              uuid[],
    switch_normalopen   boolean,
    tmlink              varchar
);

CREATE TABLE IF NOT EXISTS oik_cim_terminal (
    id              uuid PRIMARY KEY,
    equipment_id    uuid,
    sequence_number integer,
    cn_id           uuid,
    transformer_end uuid,
    basevoltage_id  uuid,
    scheme_id       integer,
    scheme_item_id  integer,
    aux_equipments  uuid[]
);

CREATE TABLE IF NOT EXISTS oik_cim_cn (
    id             uuid PRIMARY KEY,
    container_id   uuid,
    substation_id  uuid,
    basevoltage_id uuid,
    scheme_id      integer,
    terminals      uuid[],
    is_interface   boolean
);

CREATE TABLE IF NOT EXISTS oik_cim_transformer_end (
    id             uuid PRIMARY KEY,
    transformer_id uuid,
    terminal_id    uuid,
    basevoltage_id uuid,
    scheme_id      integer,
    scheme_item_id integer
);

-- General scheme (row 65535)
CREATE TABLE IF NOT EXISTS oik_cim_gscheme (
    scheme_id         integer PRIMARY KEY,
    name              text,
    model_timestamp   timestamp,
    model_need_update boolean,
    xml1              xml
);

-- OIK tables: Modus documents (read only) and counters
CREATE TABLE IF NOT EXISTS oik_doc (
    id   integer PRIMARY KEY,
    name text
);

CREATE TABLE IF NOT EXISTS oik_doc_scheme (
    id           integer PRIMARY KEY,
    scheme_id    integer UNIQUE,
    content_xsde text
);

CREATE TABLE IF NOT EXISTS oik_vars (
    id       integer PRIMARY KEY,
    integer1 integer
);
