-- 99zw-employeeview.sql: the employees under the table name Employee, a view of the Profile rows of type Employee (the
-- business object Profile#Employee), as the legacy login view "user" is. The first commit reads it by that name: the minimum
-- password age looks up the login of an e-mail given to the forgot-password page (AuthenticationSaaS GetLoginIDFromEmailId).
CREATE OR REPLACE VIEW employee AS SELECT * FROM profile WHERE profiletype = 'Employee';
