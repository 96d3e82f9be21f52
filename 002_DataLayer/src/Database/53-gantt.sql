-- Gantt chart metadata of the tenant database: the charts that the designer saves (AppDesign.asmx SaveGanttChart,
-- Frs_def_ganttchart: GanttChartName, TableRef, Definition) and that ObjectWorkspace/GanttController shows.
CREATE TABLE IF NOT EXISTS frs_def_ganttchart (
    ganttchartname citext PRIMARY KEY,
    tableref citext,
    definition citext NOT NULL,
    lastmodified timestamp NOT NULL DEFAULT now(),
    modifiedby citext
);
CREATE OR REPLACE VIEW bradalin_def_ganttchart AS SELECT * FROM frs_def_ganttchart;
