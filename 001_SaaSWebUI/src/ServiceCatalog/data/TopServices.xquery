<?xml version="1.0" encoding="utf-8"?>
<!-- The most requested published offerings (handlers/TopServicesJson): name, description and icon, by usage. -->
<Query Top="10">
  <From Object="ServiceReqTemplate" />
  <Fields>
    <Field Name="RecId" />
    <Field Name="Name" />
    <Field Name="Description" />
    <Field Name="Icon" />
    <Field Name="UsageCount" />
  </Fields>
  <Where>
    <Rule Field="Status" Condition="=" Value="Published" />
  </Where>
  <OrderBy>
    <Field Name="UsageCount" Direction="DESC" />
  </OrderBy>
</Query>
