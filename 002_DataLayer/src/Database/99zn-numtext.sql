-- SQL Server compares a string with a number by converting the string to the number (data type precedence), so a report's
-- Integer or Float parameter, which the report server passes in its type, matches a number kept in a text column
-- (Incident.Priority IN (@Pr), Priority = @N). PostgreSQL has no such operators: these convert the citext to double
-- precision, which an integer or numeric operand also takes. A string that is not a number fails, as on SQL Server.
CREATE FUNCTION tsql_citext_eq_num(citext, double precision) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1::text::double precision = $2';
CREATE FUNCTION tsql_citext_ne_num(citext, double precision) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1::text::double precision <> $2';
CREATE FUNCTION tsql_citext_lt_num(citext, double precision) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1::text::double precision < $2';
CREATE FUNCTION tsql_citext_le_num(citext, double precision) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1::text::double precision <= $2';
CREATE FUNCTION tsql_citext_gt_num(citext, double precision) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1::text::double precision > $2';
CREATE FUNCTION tsql_citext_ge_num(citext, double precision) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1::text::double precision >= $2';
CREATE FUNCTION tsql_num_eq_citext(double precision, citext) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = $2::text::double precision';
CREATE FUNCTION tsql_num_ne_citext(double precision, citext) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> $2::text::double precision';
CREATE FUNCTION tsql_num_lt_citext(double precision, citext) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 < $2::text::double precision';
CREATE FUNCTION tsql_num_le_citext(double precision, citext) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 <= $2::text::double precision';
CREATE FUNCTION tsql_num_gt_citext(double precision, citext) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 > $2::text::double precision';
CREATE FUNCTION tsql_num_ge_citext(double precision, citext) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 >= $2::text::double precision';
CREATE OPERATOR = (LEFTARG = citext, RIGHTARG = double precision, FUNCTION = tsql_citext_eq_num, COMMUTATOR = =, NEGATOR = <>);
CREATE OPERATOR <> (LEFTARG = citext, RIGHTARG = double precision, FUNCTION = tsql_citext_ne_num, COMMUTATOR = <>, NEGATOR = =);
CREATE OPERATOR < (LEFTARG = citext, RIGHTARG = double precision, FUNCTION = tsql_citext_lt_num, COMMUTATOR = >, NEGATOR = >=);
CREATE OPERATOR <= (LEFTARG = citext, RIGHTARG = double precision, FUNCTION = tsql_citext_le_num, COMMUTATOR = >=, NEGATOR = >);
CREATE OPERATOR > (LEFTARG = citext, RIGHTARG = double precision, FUNCTION = tsql_citext_gt_num, COMMUTATOR = <, NEGATOR = <=);
CREATE OPERATOR >= (LEFTARG = citext, RIGHTARG = double precision, FUNCTION = tsql_citext_ge_num, COMMUTATOR = <=, NEGATOR = <);
CREATE OPERATOR = (LEFTARG = double precision, RIGHTARG = citext, FUNCTION = tsql_num_eq_citext, COMMUTATOR = =, NEGATOR = <>);
CREATE OPERATOR <> (LEFTARG = double precision, RIGHTARG = citext, FUNCTION = tsql_num_ne_citext, COMMUTATOR = <>, NEGATOR = =);
CREATE OPERATOR < (LEFTARG = double precision, RIGHTARG = citext, FUNCTION = tsql_num_lt_citext, COMMUTATOR = >, NEGATOR = >=);
CREATE OPERATOR <= (LEFTARG = double precision, RIGHTARG = citext, FUNCTION = tsql_num_le_citext, COMMUTATOR = >=, NEGATOR = >);
CREATE OPERATOR > (LEFTARG = double precision, RIGHTARG = citext, FUNCTION = tsql_num_gt_citext, COMMUTATOR = <, NEGATOR = <=);
CREATE OPERATOR >= (LEFTARG = double precision, RIGHTARG = citext, FUNCTION = tsql_num_ge_citext, COMMUTATOR = <=, NEGATOR = <);
