-- Stand-in for what an OIK server holds: the Modus documents (XSDE) of three substations.
-- Schemes 101 and 102 are placed on filestore/TM_SERVER/TMS/gscheme.xml; 103 is not.
INSERT INTO oik_doc(id, name) VALUES
    (1, 'ПС 110 кВ Северная'),
    (2, 'ПС 110 кВ Южная'),
    (3, 'ПС 35 кВ Лесная')
ON CONFLICT DO NOTHING;

INSERT INTO oik_doc_scheme(id, scheme_id, content_xsde) VALUES
(1, 101, $xsde$<?xml version="1.0" encoding="utf-8"?>
<SDEDocument>
  <Counters lastSTag="23"/>
  <Pages>
    <Page title="ПС 110 кВ Северная">
      <SDEObjects>
        <Type typ="3">
          <Disconnector sTag="11" nodes="1 3"><Tech DispName="ЛР Л-1" fDispNum="Л-1;1СШ" voltage="110кВ" keyLink="#TC 0:1:11"/></Disconnector>
          <Disconnector sTag="21" nodes="1 5"><Tech DispName="ЛР Л-2" fDispNum="Л-2;1СШ" voltage="110кВ" keyLink="#TC 0:1:21"/></Disconnector>
        </Type>
        <Type typ="28">
          <Point sTag="13" nodes="3"><Tech DispName="ВЛ 110 кВ Л-1" fDispNum="Л-1" voltage="110кВ"/></Point>
          <Point sTag="23" nodes="5"><Tech DispName="ВЛ 110 кВ Л-2" fDispNum="Л-2" voltage="110кВ"/></Point>
        </Type>
      </SDEObjects>
    </Page>
  </Pages>
</SDEDocument>$xsde$),
(2, 102, $xsde$<?xml version="1.0" encoding="utf-8"?>
<SDEDocument>
  <Counters lastSTag="23"/>
  <Pages>
    <Page title="ПС 110 кВ Южная">
      <SDEObjects>
        <Type typ="3">
          <Disconnector sTag="11" nodes="1 3"><Tech DispName="ЛР Л-1" fDispNum="Л-1;1СШ" voltage="110кВ"/></Disconnector>
          <Disconnector sTag="21" nodes="1 5"><Tech DispName="ЛР Л-2" fDispNum="Л-2;1СШ" voltage="110кВ"/></Disconnector>
        </Type>
        <Type typ="28">
          <Point sTag="13" nodes="3"><Tech DispName="ВЛ 110 кВ Л-1" fDispNum="Л-1" voltage="110кВ"/></Point>
          <Point sTag="23" nodes="5"><Tech DispName="ВЛ 110 кВ Л-2" fDispNum="Л-2" voltage="110кВ"/></Point>
        </Type>
      </SDEObjects>
    </Page>
  </Pages>
</SDEDocument>$xsde$),
(3, 103, $xsde$<?xml version="1.0" encoding="utf-8"?>
<SDEDocument>
  <Counters lastSTag="12"/>
  <Pages>
    <Page title="ПС 35 кВ Лесная">
      <SDEObjects>
        <Type typ="3">
          <Disconnector sTag="11" nodes="1 2"><Tech DispName="ЛР Т-1" fDispNum="Т-1" voltage="35кВ"/></Disconnector>
        </Type>
        <Type typ="28">
          <Point sTag="12" nodes="2"><Tech DispName="ВЛ 35 кВ Т-1" fDispNum="Т-1" voltage="35кВ"/></Point>
        </Type>
      </SDEObjects>
    </Page>
  </Pages>
</SDEDocument>$xsde$)
ON CONFLICT DO NOTHING;
